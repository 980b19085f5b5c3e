// Stand-in for the media server's plug-in SDK: users, their watch data and shared small types.
using System;

namespace MediaBrowser.Model.Connect
{
    public enum UserLinkType
    {
        LinkedUser,
        Guest
    }
}

namespace MediaBrowser.Model.Users
{
    public class User
    {
        public string Name { get; set; }
        public string SortName { get; set; }
        public long InternalId { get; set; }
        public Guid Id { get; set; }
        public string ConnectAccessKey { get; set; }
        public string ConnectUserId { get; set; }
        public string ConnectUserName { get; set; }
        public MediaBrowser.Model.Connect.UserLinkType? ConnectLinkType { get; set; }

        public string GetClientId()
        {
            return Id.ToString("N");
        }
    }
}

namespace MediaBrowser.Controller.Entities
{
    public class UserItemData
    {
        public string Key { get; set; }
        public bool Played { get; set; }
        public int PlayCount { get; set; }
        public long PlaybackPositionTicks { get; set; }
    }
}

namespace MediaBrowser.Model.Dto
{
    public class NameIdPair
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}

namespace MediaBrowser.Common.Extensions
{
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException(string message) : base(message)
        {
        }
    }
}
