/*
 * Android renderer registered for absEntry controls: once the native text field exists, it gives
 * the field a transparent GradientDrawable as its background and centres its text.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ObvaFen.Controls;
using ObvaFen.Droid;

[assembly: ExportRenderer(typeof(absEntry), typeof(CustomEntryRendererDroid))]
namespace ObvaFen.Droid
{
    public class CustomEntryRendererDroid : EntryRenderer
    {
        public CustomEntryRendererDroid(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // The native control can be null at this point; in that case no styling is applied.
            if (Control != null)
            {
                var gd = new global::Android.Graphics.Drawables.GradientDrawable();
                gd.SetColor(global::Android.Graphics.Color.Transparent.ToArgb());
                Control.TextAlignment = global::Android.Views.TextAlignment.Center;
                Control.SetBackgroundDrawable(gd);
            }
        }
    }
}
