/*
 * Holds one shared object of UI state for the app's pages: four ReloadCellSizeIOS fields that
 * pages store and read, flags for an open recent list, a focused search and a clicked add button,
 * and a helper that tints SVG images. The instance is created lazily under
 * MessageManager.objToSync.
 */
using ObvaFen.ViewModels;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using System.Collections.Generic;

namespace ObvaFen.Services.singltones
{
    public class CustomizerOfUIElements
    {
        private static CustomizerOfUIElements instance;
        public ReloadCellSizeIOS ReloadSize;
        public ReloadCellSizeIOS ReloadSizeRecent;
        public ReloadCellSizeIOS ReloadSizeSearch;
        public ReloadCellSizeIOS ReloadSizeRates;
        public bool IsRecentOpen { get; set; }
        public bool IsSearchFocused { get; set; }
        public bool IsAddClicked { get; set; }

        private CustomizerOfUIElements()
        {

        }

        public static CustomizerOfUIElements GetInstance()
        {
            if (instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (instance == null)
                    {
                        instance = new CustomizerOfUIElements();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Changes the caller's list in place by appending a TintTransformation for hexColor with
        /// solid color turned on, which FFImageLoading applies along with the other transformations
        /// in the list.
        /// </summary>
        public void ChangeSVGColor(string hexColor, List<ITransformation> settings)
        {
            TintTransformation tintTransformation = new TintTransformation(hexColor);
            tintTransformation.EnableSolidColor = true;
            settings.Add(tintTransformation);
        }
    }
}
