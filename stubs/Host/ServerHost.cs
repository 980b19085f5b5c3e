// Stand-in for the media server: builds its services for a program data folder, loads the
// plug-in (Plugin, then the entry point), dispatches a request by the plug-in's [Route]s or runs
// a scheduled task by its Key, and disposes the server at the end.
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Services;
using MediaBrowser.Model.Tasks;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace StandInHost
{
    public sealed class ServerHost : IDisposable
    {
        private readonly Type[] _pluginTypes = typeof(MBBackup.Plugin).Assembly.GetTypes();
        private readonly List<object> _services = new List<object>();
        private readonly List<IServerEntryPoint> _entryPoints = new List<IServerEntryPoint>();
        private readonly ApplicationHost _applicationHost;

        /// <summary>
        /// Without a security manager of the caller's the stand-in licence manager refuses every
        /// feature.
        /// </summary>
        public ServerHost(string programDataPath, ISecurityManager securityManager = null)
        {
            var paths = new ApplicationPaths(programDataPath);
            var json = new JsonSerializer();
            var xml = new XmlSerializer();
            var logManager = new LogManager();
            _applicationHost = new ApplicationHost(paths);

            _services.AddRange(new object[]
            {
                paths, json, xml, logManager, _applicationHost, new FileSystem(),
                securityManager ?? new SecurityManager(),
                new ConfigurationManager(paths, xml),
                new NotificationManager(logManager.GetLogger("Notifications")),
                new LocalizationManager(),
                new TaskManager(),
                new LibraryManager(),
                new UserManager(paths, json),
                new UserDataManager(paths, json)
            });

            Create(_pluginTypes.Single(t => IsPlugin(t.BaseType)));

            foreach (var type in _pluginTypes.Where(t => typeof(IServerEntryPoint).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var entryPoint = (IServerEntryPoint)Create(type);
                _entryPoints.Add(entryPoint);
                // Run is called at once, while the host is still being built, in the order the
                // assembly lists its types; the server starts its entry points only after its own
                // startup.
                entryPoint.Run();
            }
        }

        private static bool IsPlugin(Type type)
        {
            return type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(BasePlugin<>);
        }

        /// <summary>Builds the type through its constructor, each parameter a service of that type.</summary>
        private object Create(Type type)
        {
            var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).First();
            var arguments = constructor.GetParameters()
                .Select(p => _services.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? throw new InvalidOperationException("No service for " + p.ParameterType.Name))
                .ToArray();
            return constructor.Invoke(arguments);
        }

        /// <summary>
        /// Fills the request class whose route matches from the JSON body and the query, calls the
        /// service method named after the verb and returns its result, waiting for a task.
        /// </summary>
        public object Invoke(string verb, string pathAndQuery, string json)
        {
            var parts = pathAndQuery.Split('?', 2);
            // A route is found here only when its Path equals the given path, ignoring case, so a
            // route holding placeholders such as {Id} matches only that literal text, whereas the
            // server fills request properties from the path segments.
            var requestType = _pluginTypes.FirstOrDefault(t => t.GetCustomAttributes<RouteAttribute>().Any(r =>
                    string.Equals(r.Path, parts[0], StringComparison.OrdinalIgnoreCase)
                    && r.Verbs.Split(',').Any(v => string.Equals(v.Trim(), verb, StringComparison.OrdinalIgnoreCase))))
                ?? throw new ArgumentException("No route for " + verb + " " + parts[0]);

            var request = string.IsNullOrEmpty(json) ? Activator.CreateInstance(requestType, true) : JsonConvert.DeserializeObject(json, requestType);
            foreach (var pair in parts.Length > 1 ? parts[1].Split('&', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>())
            {
                var nameValue = pair.Split('=', 2);
                var property = requestType.GetProperty(Uri.UnescapeDataString(nameValue[0]), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new ArgumentException("Unknown parameter " + nameValue[0]);
                var value = Uri.UnescapeDataString(nameValue.Length > 1 ? nameValue[1] : string.Empty);
                // Values go through Convert.ChangeType, which throws for enum, Guid and nullable
                // properties, where the server's request binding converts such types from the
                // query.
                property.SetValue(request, Convert.ChangeType(value, property.PropertyType));
            }

            var methodName = char.ToUpperInvariant(verb[0]) + verb.Substring(1).ToLowerInvariant();
            var service = _pluginTypes
                .Where(t => typeof(IService).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => new { Type = t, Method = t.GetMethod(methodName, new[] { requestType }) })
                .FirstOrDefault(s => s.Method != null)
                ?? throw new ArgumentException("No service for " + requestType.Name);

            var result = service.Method.Invoke(Create(service.Type), BindingFlags.DoNotWrapExceptions, null, new[] { request }, null);
            if (result is Task task)
            {
                task.GetAwaiter().GetResult();
                return service.Method.ReturnType.IsGenericType ? service.Method.ReturnType.GetProperty("Result").GetValue(task) : null;
            }
            return result;
        }

        /// <summary>Runs the scheduled task with that key to its end.</summary>
        public object RunTask(string key)
        {
            var task = _pluginTypes
                .Where(t => typeof(IScheduledTask).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IScheduledTask)Create(t))
                .FirstOrDefault(t => t.Key == key)
                ?? throw new ArgumentException("No task with key " + key);

            task.Execute(CancellationToken.None, new Progress<double>()).GetAwaiter().GetResult();
            return null;
        }

        public void Dispose()
        {
            _applicationHost.Dispose();
            foreach (var entryPoint in _entryPoints)
            {
                entryPoint.Dispose();
            }
        }
    }
}
