/*
 * Keeps an Entry's text in mask form by reformatting on every TextChanged and whenever Mask is
 * reassigned. It holds the attached entry from OnAttachedTo until OnDetachingFrom, and a second
 * attach overwrites it, so one instance serves a single entry at a time.
 */
using System.Text;
using Xamarin.Forms;

namespace ObvaFen.Controls
{
    /// <summary>
    /// Formats an entry's digits to Mask, where each "X" takes one digit and every other character
    /// is copied as it stands; an empty mask leaves the text alone.
    /// </summary>
    public class MaskedBehavior : Behavior<Entry>
    {
        private Entry _entry;
        private string _mask = "";

        public string Mask
        {
            get { return _mask; }
            set
            {
                // Null becomes empty so Format can read _mask.Length without a check; the reformat
                // here happens only while attached.
                _mask = value ?? "";
                if (_entry != null)
                {
                    _entry.Text = Format(_entry.Text);
                }
            }
        }

        protected override void OnAttachedTo(Entry entry)
        {
            _entry = entry;
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            _entry = null;
            base.OnDetachingFrom(entry);
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            var text = Format(args.NewTextValue);
            // Writing Text raises TextChanged again; when the formatted text already matches the
            // incoming text nothing is written, which keeps that second event from writing again.
            if (text != args.NewTextValue)
            {
                ((Entry)sender).Text = text;
            }
        }

        private string Format(string text)
        {
            if (string.IsNullOrEmpty(text) || _mask.Length == 0)
            {
                return text;
            }
            var digits = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsDigit(c))
                {
                    digits.Append(c);
                }
            }
            var result = new StringBuilder();
            int next = 0;
            // Example: mask "(XXX) XXX" and text "12a3" give digits 123 and the result "(123". The
            // loop stops once the digits run out, so trailing literals are not added, surplus
            // digits past the last X are dropped, and text with no digits becomes empty.
            foreach (char slot in _mask)
            {
                if (next == digits.Length)
                {
                    break;
                }
                result.Append(slot == 'X' ? digits[next++] : slot);
            }
            return result.ToString();
        }
    }
}
