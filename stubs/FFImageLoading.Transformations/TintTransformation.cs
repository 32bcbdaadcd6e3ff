// Stand-in for the FFImageLoading.Transformations package (not served here): only the members
// ObvaFen calls. It only holds its settings; nothing draws with it.
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class TintTransformation : ITransformation
    {
        public TintTransformation()
        {
        }

        public TintTransformation(string hexColor)
        {
            HexColor = hexColor;
        }

        public string HexColor { get; set; }

        public bool EnableSolidColor { get; set; }
    }
}
