/*
 * A platform contract that asynchronously yields the device's contacts as plugin Contact objects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObvaFen.Services.Interfaces
{
    public interface IPhoneContactService
    {
        Task<IList<Plugin.ContactService.Shared.Contact>> GetContactListAsync();
    }
}
