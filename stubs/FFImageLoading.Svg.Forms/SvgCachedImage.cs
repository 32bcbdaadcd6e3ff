// Stand-in for the FFImageLoading.Svg.Forms package (not served here): only the members ObvaFen
// calls. Source (an ImageSource, from Image) and Transformations (from CachedImage) are inherited.
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
    }
}
