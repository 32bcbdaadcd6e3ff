using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.singltones;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObvaFen.ViewModels
{
    /// <summary>
    /// Backs the rates list, with at most one country row expanded at a time, as in the contacts
    /// list.
    /// </summary>
    public  class RatesViewModel : BaseViewModel
    {

        #region params
        public RatesStore RatesStore;
        private RatesView _lastExpandedInfo = null;
        private string _balance;


        public ObservableCollection<RatesView> RatesItems { get; set; }

        public Command LoadRates { get; set; }

        public Command RefreshRates { get; set; }
        public string Balance
        {
            get => _balance;
            set
            {
                SetProperty(ref _balance, value);
            }
        }
        #endregion

        public RatesViewModel()
        {
            RatesStore = new RatesStore();
            RatesItems = new ObservableCollection<RatesView>();
            // The load is posted to the main thread, which the bound RatesItems belongs to, and
            // its returned task is not awaited, so the command returns before any rates are in
            // RatesItems.
            LoadRates = new Command(() => Device.BeginInvokeOnMainThread(() =>
                {
                    ExecuteLoadItemsCommand();
                }));
            RefreshRates = new Command(async () => await RefreshItemsCommand());
            // Rates that arrive after the page was built (from the server or the local store)
            // reload the list.
            NumbersManager.GetInstance().OnRatesLoadedCallBack += () => LoadRates.Execute(null);
        }



        /// <summary>
        /// Централизованно загружаем данные
        /// </summary>
        /// <returns>Выполнение функции</returns>
        private async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                var items = await RatesStore.GetItemsAsync(true);
                // Cleared once the rates are in, so a failed fetch leaves the list as it was.
                RatesItems.Clear();
                // Rows are listed by CountryName in ascending order.
                foreach (var item in items.ToList().OrderBy(x => x.CountryName))
                {
                    RatesItems.Add(item);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Обновялем данные для ListView
        /// </summary>
        /// <returns>таск</returns>
        private async Task RefreshItemsCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                await RatesStore.RefreshItems();
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Прячем или показываем дополнительные номера
        /// </summary>
        /// <param name="ratesView">кликнутый контакт</param>
        public void HideOrShowRates(RatesView ratesView)
        {
            // A second tap on the expanded row collapses it; tapping another row collapses the
            // previous one first.
            if (_lastExpandedInfo == ratesView)
            {
                ratesView.HideOrShowRates();
                UpdateRateView(_lastExpandedInfo);
                _lastExpandedInfo = null;
            }
            else
            {
                if (_lastExpandedInfo != null)
                {
                    _lastExpandedInfo.HideOrShowRates();
                    UpdateRateView(_lastExpandedInfo);
                }

                ratesView.HideOrShowRates();
                UpdateRateView(ratesView);
                _lastExpandedInfo = ratesView;
            }

            // On iOS the index is read after a 1 s delay, so the row update queued above has
            // already run by then.
            if (Device.RuntimePlatform == Device.iOS)
            {
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    var index = RatesItems.IndexOf(ratesView);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        CustomizerOfUIElements.GetInstance().ReloadSizeRates?.Invoke(index);
                    });
                });
            }
        }

        private void UpdateRateView(RatesView rateView)
        {
            // Removing and reinserting at the same index makes the list redraw the row; skipped
            // when the row is no longer listed.
            Device.BeginInvokeOnMainThread(() =>
            {
                var index = RatesItems.IndexOf(rateView);
                if (index >= 0)
                {
                    RatesItems.RemoveAt(index);
                    RatesItems.Insert(index, rateView);
                }
            });
        }
    }
}
