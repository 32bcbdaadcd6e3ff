using ObvaFen.Models;

namespace ObvaFen.Views
{
    /// <summary>
    /// Called by a contact's number edit form when its country (EditFlagListener) or its phone
    /// type (EditTypeListener) is tapped, with the number being edited.
    /// </summary>
    public delegate void EditNumber(NumberItem number);
}
