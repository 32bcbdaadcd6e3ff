using System.Threading.Tasks;
using Acr.UserDialogs;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace ObvaFen.Services
{
    /// <summary>
    /// Checks and asks for a device permission.
    /// </summary>
    public class PermissionsService
    {
        public async Task<bool> CheckPermission(Permission permission)
        {
            return await CrossPermissions.Current.CheckPermissionStatusAsync(permission) == PermissionStatus.Granted;
        }

        /// <summary>
        /// Explains why the permission is needed, then asks for it; true when it is granted.
        /// </summary>
        public async Task<bool> RequestPermissions(Permission permission, string title, string okText, string message)
        {
            await UserDialogs.Instance.AlertAsync(message, title);
            var statuses = await CrossPermissions.Current.RequestPermissionsAsync(permission);
            return statuses.TryGetValue(permission, out var status) && status == PermissionStatus.Granted;
        }
    }
}
