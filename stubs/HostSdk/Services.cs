// Stand-in for the media server's plug-in SDK: the web service types that the plug-in's routes use.
using System;

namespace MediaBrowser.Model.Services
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; }
        public string Verbs { get; }
    }

    public interface IService
    {
    }

    public interface IReturnVoid
    {
    }

    public interface IReturn<T>
    {
    }
}

namespace MediaBrowser.Controller.Net
{
    /// <summary>Marks a request as needing a signed-in user; the stand-in host has no sign-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AuthenticatedAttribute : Attribute
    {
        public string Roles { get; set; }
    }
}

namespace MediaBrowser.Controller.Api
{
    public abstract class BaseApiService : MediaBrowser.Model.Services.IService
    {
    }
}
