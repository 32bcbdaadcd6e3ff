// Stand-in for the Plugin.Permissions package (not served here): only the members ObvaFen calls.
// The answer to a permission prompt comes from whoever drives the device, through Answer.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static DevicePermissions Current { get; } = new DevicePermissions();
    }

    public class DevicePermissions
    {
        readonly Dictionary<Permission, PermissionStatus> statuses = new Dictionary<Permission, PermissionStatus>();

        /// <summary>The user's answer to the prompt for a permission, asked once for each permission
        /// requested that is not yet granted. While it is null the prompt goes unanswered and the
        /// status stays as it was (Unknown at first). An answer is kept: a later check returns it.</summary>
        public System.Func<Permission, PermissionStatus> Answer { get; set; }

        /// <summary>Each permission the app has prompted for, in order, for the driver to see.</summary>
        public List<Permission> Asked { get; } = new List<Permission>();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            lock (statuses)
                return Task.FromResult(StatusOf(permission));
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var result = new Dictionary<Permission, PermissionStatus>();
            var answer = Answer;
            foreach (var permission in permissions ?? new Permission[0])
            {
                PermissionStatus status;
                lock (statuses)
                    status = StatusOf(permission);
                if (status != PermissionStatus.Granted)
                    lock (Asked)
                        Asked.Add(permission);
                if (status != PermissionStatus.Granted && answer != null)
                {
                    status = answer(permission);
                    lock (statuses)
                        statuses[permission] = status;
                }
                result[permission] = status;
            }
            return Task.FromResult(result);
        }

        PermissionStatus StatusOf(Permission permission) =>
            statuses.TryGetValue(permission, out var status) ? status : PermissionStatus.Unknown;
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Contacts,
        Phone,
        Photos,
        Speech,
        Storage
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }
}
