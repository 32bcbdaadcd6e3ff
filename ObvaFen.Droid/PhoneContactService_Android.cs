/*
 * Turns the PhoneContacts name-to-number pairs into plugin Contact objects and returns them as an
 * already completed task, so all the work runs synchronously on the caller's thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Provider;
using ObvaFen.Droid;
using ObvaFen.Services.Interfaces;
using Plugin.ContactService.Shared;

[assembly: Xamarin.Forms.Dependency(typeof(PhoneContactService_Android))]
namespace ObvaFen.Droid
{
	/// <summary>
	/// The phone's own address book, one entry a number.
	/// </summary>
	public class PhoneContactService_Android : IPhoneContactService
	{
		public Task<IList<Contact>> GetContactListAsync()
		{
			// Each pair's key becomes Name and its value becomes Number, and a new list is built
			// on every call.
			IList<Contact> contacts = PhoneContacts.NamesAndNumbers
				.Select(pair => new Contact { Name = pair.Key, Number = pair.Value }).ToList();
			return Task.FromResult(contacts);
		}
	}
}
