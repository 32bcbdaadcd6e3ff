// Stand-in for the FFImageLoading.Forms package (not served here): only the members ObvaFen calls.
// A CachedImage is a plain Xamarin.Forms Image that also carries a list of transformations.
using System.Collections.Generic;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public static readonly BindableProperty TransformationsProperty = BindableProperty.Create(
            nameof(Transformations), typeof(List<ITransformation>), typeof(CachedImage),
            defaultValueCreator: _ => new List<ITransformation>());

        /// <summary>Never null: each image starts with an empty list of its own.</summary>
        public List<ITransformation> Transformations
        {
            get => (List<ITransformation>)GetValue(TransformationsProperty);
            set => SetValue(TransformationsProperty, value ?? new List<ITransformation>());
        }
    }

    /// <summary>Turns a file name or an address into an ImageSource, as Xamarin.Forms does.</summary>
    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value) =>
            new Xamarin.Forms.ImageSourceConverter().ConvertFromInvariantString(value);
    }
}

namespace FFImageLoading.Work
{
    /// <summary>A change applied to an image as it is drawn; ObvaFen only lists them.</summary>
    public interface ITransformation
    {
    }
}

namespace FFImageLoading
{
    // ObvaFen has only `using FFImageLoading;` lines for this namespace.
    internal static class NamespaceHolder
    {
    }
}
