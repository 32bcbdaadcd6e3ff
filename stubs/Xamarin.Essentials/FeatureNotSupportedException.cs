// Stand-in for Xamarin.Essentials' FeatureNotSupportedException (the served package throws on
// this platform): ObvaFen catches it around the dialler and the SMS composer.
using System;

namespace Xamarin.Essentials
{
    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException()
        {
        }

        public FeatureNotSupportedException(string message)
            : base(message)
        {
        }

        public FeatureNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
