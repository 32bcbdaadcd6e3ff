/*
 * Acts as the bindable view model for one address book contact. It wraps an AddressBookContact
 * (the logic model) and mirrors its names, email, photo path and phone numbers as properties that
 * raise PropertyChanged. Every NumberItem lives in _numbers, deleted ones included, while the
 * observable Numbers holds only what is shown: either the favourite alone when collapsed, or every
 * non-deleted number with the favourite last when expanded. Edits stay on the view model until
 * SaveThisContact copies them into the logic model, stores it through DataBaseManager and
 * NumbersManager, and finishes avatar and history work on background tasks. CancelEdit and
 * CancelCreate instead rebuild or discard the edited state, and CreateNumberView builds one edit
 * card per number with its tap handlers.
 */
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using FFImageLoading;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Acr.UserDialogs;
using Plugin.ContactService.Shared;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ObvaFen.Services.Interfaces;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BooleanConverter = ObvaFen.Services.BooleanConverter;

namespace ObvaFen.Models
{
    /// <summary>
    /// The edited values live in this object's properties and in _numbers, and the stored ones live
    /// in _logicModel; SaveThisContact copies the first into the second, and CancelEdit copies them
    /// back.
    /// </summary>
    public class ContactInfo : INotifyPropertyChanged
    {
        private long _id;
        private string _firstName;
        private string _lastName;
        private string _name;
        private string _email;
        private double _height;
        private double _editHeight;
        private bool _isDeleted;
        /// <summary>
        /// Set by ChangePhotoSource and cleared by save or cancel; SaveThisContact copies
        /// temporary.png to the contact's own file only while it is set.
        /// </summary>
        private bool _isAvatarChanged;
        /// <summary>
        /// Bytes of the photo shown before the first avatar change of an edit session;
        /// ChangePhotoSource sets it once, and SaveThisContact and CancelEdit clear it, so
        /// CancelEdit can tell a contact that had its own photo from one that showed the default
        /// image.
        /// </summary>
        private byte[] _oldPhoto;
        /// <summary>
        /// True while the contact shows standart.png; it keeps ChangePhotoSource from recording a
        /// previous photo, and SaveThisContact sets it false once an avatar has been written.
        /// </summary>
        private bool _isDefPhoto;
        private bool _isEnable = true;
        private string _photoSource = "";
        private NumberItem _favoriteNumber;
        private View _image;
        private AddressBookContact _logicModel;

        /// <summary>
        /// Every NumberItem of the contact in insertion order, deleted ones included, since saving
        /// writes the IsDeleted flag of each; apart from CancelEdit's rebuild, only DeleteNumber
        /// removes items, and only those whose LogicModel.ID is 0.
        /// </summary>
        public List<NumberItem> _numbers = new List<NumberItem>();

        /// <summary>
        /// Backs Numbers, the shown subset of _numbers; the list-loading methods below clear and
        /// refill this collection rather than replace it, so a view bound to it sees each change.
        /// </summary>
        private ObservableCollection<NumberItem> _numbersObs = new ObservableCollection<NumberItem>();
        public ObservableCollection<NumberItem> Numbers
        {
            set
            {
                SetProperty(ref _numbersObs, value);
            }
            get
            {
                return _numbersObs;
            }
        }

        /// <summary>
        /// Number of rows shown when LoadAllNumbers opened the edit list; ReloadNumbersAfterEdit
        /// uses it to restore an expanded list and then resets it to 0.
        /// </summary>
        private int _lastShowedCount = 1;

        /// <summary>
        /// Called from the Height setter on every assignment, even when the value is unchanged.
        /// </summary>
        public Action<double> OnHeightChanged;

        /// <summary>
        /// Builds a new, empty contact: one favourite number, an email model with type 2 and empty
        /// text, and the standart.png photo.
        /// </summary>
        public ContactInfo()
        {
            Numbers = new ObservableCollection<NumberItem>();
            // AddNumber must run before the logic model is built: it sets _favoriteNumber, whose
            // LogicModel becomes the first entry of the new NumbersList.
            this.AddNumber(new NumberItem() { IsFavourite = true,ContactViewModel = this });

            _logicModel = new AddressBookContact()
            {
                NumbersList = new List<NumberModel>() { _favoriteNumber.LogicModel }
            };

            // Links the logic model back to this view model.
            _logicModel.ViewModel = this;
            _logicModel.Email = new PhoneBookNumberModel() { type = 2, contact = "" };

            this.Email = "";

            // New contacts start on the default image, so ChangePhotoSource records no previous
            // photo for them.
            this.PhotoSource = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
            _isDefPhoto = true;

            // DeleteItem is called with _logicModel.Id as it stands after SaveItem has run; the
            // contact is stored for good only when SaveThisContact calls SaveItem again.
            DataBaseManager.GetInstance().AllContacts.SaveItem(_logicModel);
            DataBaseManager.GetInstance().AllContacts.DeleteItem(_logicModel.Id);
        }

        /// <summary>
        /// Wraps a stored contact; its deleted numbers are added to _numbers too, but they do not
        /// count toward IsExpandable.
        /// </summary>
        public ContactInfo(AddressBookContact contact)
        {
            Numbers = new ObservableCollection<NumberItem>();

            this._logicModel = contact;
            _logicModel.ViewModel = this;

            FirstName = contact.FirstName;
            LastName = contact.LastName;
            // Id takes DBID, while the photo file below is named after LogicModel.Id; these are
            // two separate values.
            Id = contact.DBID;

            // A contact's own photo is the file {Id}.png in image storage; when that file is
            // missing, the default image is shown and flagged.
            string path = DependencyService.Get<ImageStrg>().GetImageStrgPath(string.Format("{0}.png", LogicModel.Id));
            if (System.IO.File.Exists(path))
            {
                PhotoSource = path;
            }
            else
            {
                path = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
                PhotoSource = path;
                _isDefPhoto = true;
            }

            Email = _logicModel.Email.contact;

            // Example: three numbers with one IsDeleted give countOfNums 2, so the favourite is
            // expandable; a single live number leaves it not expandable.
            int countOfNums = 0;

            foreach (NumberModel numberModel in contact.NumbersList)
            {
                AddNumber(new NumberItem(numberModel));

                countOfNums += (numberModel.IsDeleted) ? 0 : 1;
            }

            // FavoriteNumber stays null if no stored number has IsFavourite set.
            if (FavoriteNumber != null)
            {
                FavoriteNumber.IsExpandable = (countOfNums > 1);
            }
        }

        /// <summary>
        /// Records a newly picked avatar path. Only the first real photo given in an edit session
        /// is kept in _oldPhoto: a later call, a contact still on the default photo, or a null
        /// argument leaves it as it is.
        /// </summary>
        public void ChangePhotoSource(string path, byte[] oldPhoto)
        {
            if (!_isDefPhoto && oldPhoto != null && _oldPhoto == null)
            {
                _oldPhoto = oldPhoto;
            }

            _isAvatarChanged = true;
            PhotoSource = path;
        }

        public void SaveThisContact()
        {
            // The loading dialog and the isLoading flag are set here; this method does not clear
            // them.
            UserDialogs.Instance.ShowLoading("Saving");
            ConfigManager.GetInstance().isLoading = true;

            _logicModel.FirstName = FirstName;
            _logicModel.LastName = LastName;
            _logicModel.IsDeleted = IsDeleted;

            // Email must not be null at this point, since Trim is called on it. An email that
            // already has a stored ID (above 0) and is now empty is flagged deleted rather than
            // dropped.
            _logicModel.Email.contact = Email.Trim();
            if (_logicModel.Email.ID > 0 && String.IsNullOrEmpty(_logicModel.Email.contact))
            {
                _logicModel.Email.isdeleted = true;
            }

            // Unix time in whole seconds; for example, 100 seconds after midnight of 1 January
            // 1970 UTC gives 100.
            _logicModel.LastModified = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

            // NumbersList is rebuilt from _numbers in its order, so the logic model ends up
            // holding exactly the items kept in _numbers, with deleted ones carrying their flag.
            _logicModel.NumbersList.Clear();

            int countOfNums = 0;

            foreach (NumberItem number in _numbers)
            {
                // A deleted favourite hands the role to the first non-deleted item of the shown
                // Numbers, not of _numbers, so only a currently shown number can take over.
                if (number.IsFavourite && number.IsDeleted)
                {
                    number.IsFavourite = false;

                    foreach(NumberItem num in Numbers)
                    {
                        if(num.IsDeleted == false)
                        {
                            num.IsFavourite = true;
                            FavoriteNumber = num;
                            break;
                        }
                    }
                }

                // For a kept contact, each deleted number is unlinked in the background from
                // history entries whose TargetNumber equals its text; when the whole contact is
                // deleted, the block below does this by Id instead.
                if (IsDeleted == false && number.IsDeleted)
                {
                    Task.Run(() =>
                    {
                        int countOfHistory = NumbersManager.GetInstance().History.Count;
                        for (int i = 0; i < countOfHistory; i++)
                        {
                            HistoryCallModel model = NumbersManager.GetInstance().History.ElementAt(i);

                            if (model.TargetNumber.Equals(number.ToString()))
                            {
                                model.ContactModel = null;
                                model.ViewModel.ContactModel = null;
                                model.ViewModel.IsExist = false;
                            }
                        }
                    });
                }

                // Each number, deleted or not, is saved and its LogicModel added; only non-deleted
                // ones count toward IsExpandable.
                number.SaveNumber();
                _logicModel.NumbersList.Add(number.LogicModel);
                countOfNums += (number.IsDeleted) ? 0 : 1;
            }

            if (FavoriteNumber != null)
            {
                FavoriteNumber.IsExpandable = (countOfNums > 1);
            }

            // When the contact is deleted, every history entry linked to a contact whose Id
            // equals this _id is unlinked.
            if (IsDeleted)
            {
                Task.Run(() =>
                {
                    int countOfHistory = NumbersManager.GetInstance().History.Count;
                    for (int i = 0; i < countOfHistory; i++)
                    {
                        HistoryCallModel model = NumbersManager.GetInstance().History.ElementAt(i);

                        if (model.ContactModel != null && model.ContactModel.Id == _id)
                        {
                            model.ContactModel = null;
                            model.ViewModel.ContactModel = null;
                            model.ViewModel.IsExist = false;
                        }
                    }
                });
            }

            // The numbers are also kept as JSON in SerializedNumbers, written before SaveItem so
            // that the stored record carries them.
            _logicModel.SerializedNumbers = JsonConvert.SerializeObject(_logicModel.NumbersList);
            DataBaseManager.GetInstance().AllContacts.SaveItem(_logicModel);
            // The contact joins NumbersManager's list only once, and the list is re-sorted after
            // every save, whether or not it was just added.
            if (!NumbersManager.GetInstance().AddressBookContacts.Contains(_logicModel))
            {
                NumbersManager.GetInstance().AddressBookContacts.Add(_logicModel);
            }
            NumbersManager.GetInstance().AddressBookContacts.Sort();
            // The edit session ends here, so the next ChangePhotoSource can record a fresh
            // previous photo.
            _oldPhoto = null;

            // Avatar copying and the NumbersManager update run on a thread-pool thread, so
            // ReloadNumbersAfterEdit below can run before they finish; PhotoSource changes made
            // from this task are posted to the main thread.
            Task.Run(() =>
            {
                if (_isAvatarChanged)
                {
                    _isAvatarChanged = false;
                    // The picked image is read from temporary.png and copied over {Id}.png; if
                    // temporary.png is missing, {Id}.png is used as it already is.
                    string path = DependencyService.Get<ImageStrg>().GetImageStrgPath(string.Format("{0}.png", _logicModel.Id));
                    string temporaryPath = DependencyService.Get<ImageStrg>().GetImageStrgPath("temporary.png");
                    if (System.IO.File.Exists(temporaryPath))
                    {
                        byte[] img = System.IO.File.ReadAllBytes(temporaryPath);
                        System.IO.File.WriteAllBytes(path, img);
                    }

                    // PhotoSource is set to null first because SetProperty ignores a value equal
                    // to the current one. Without this step, a binding already showing this same
                    // path would get no change event and could keep showing the old image. Both
                    // changes are posted, in order, to the main thread that the view binds on.
                    Device.BeginInvokeOnMainThread(() => PhotoSource = null);
                    _isDefPhoto = false;

                    // The avatar is sent to NumbersManager as Base64 of the file just written,
                    // together with both DBID and Id.
                    NumbersManager.GetInstance().EditContactAvatar(new EditedAvatarDBModel()
                    {
                        Avatar64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(DependencyService.Get<ImageStrg>().GetImageStrgPath(string.Format("{0}.png", _logicModel.Id)))),
                        DBID = _logicModel.DBID,
                        Id = _logicModel.Id
                    });

                    Device.BeginInvokeOnMainThread(() => PhotoSource = path);
                }

                // Runs on every save, whether or not the avatar changed.
                NumbersManager.GetInstance().EditAddressBookContact(_logicModel);
            });

            // Rebuilds the shown list right away from the saved numbers and favourite.
            ReloadNumbersAfterEdit();
        }

        /// <summary>
        /// Marks a number deleted. A number whose LogicModel.ID is 0 is also taken out of _numbers
        /// and NumbersList, so saving never writes it; any other number keeps its place and is
        /// saved with the flag.
        /// </summary>
        public void DeleteNumber(NumberItem number)
        {
            if (number.LogicModel.ID == 0)
            {
                _numbers.Remove(number);
                _logicModel.NumbersList.Remove(number.LogicModel);
                // Saving no longer sees it, so a dropped favourite is handed on here.
                NumberItem next = _numbers.FirstOrDefault(item => !item.IsDeleted);
                if (number.IsFavourite && next != null)
                {
                    MakeFavorite(next);
                }
            }

            // Setting IsDeleted also drives the card's visibility binding set up in
            // CreateNumberView.
            number.IsDeleted = true;
        }

        public void AddNewNumber(NumberItem number)
        {
            number.ContactViewModel = this;
            // Shown first, so AddNumber does not show it again and sizes the list with it.
            Numbers.Add(number);
            AddNumber(number);
        }

        /// <summary>
        /// Throws away edits by copying the stored values back from the logic model and rebuilding
        /// every NumberItem from NumbersList; the previous items are dropped, not reused.
        /// </summary>
        public void CancelEdit()
        {
            this.FirstName = _logicModel.FirstName;
            this.LastName = _logicModel.LastName;
            this.IsDeleted = _logicModel.IsDeleted;
            this.Email = _logicModel.Email.contact;

            // With a recorded previous photo the contact goes back to {Id}.png, otherwise to
            // standart.png; the stored bytes are only checked for null.
            if (_isAvatarChanged)
            {
                _isAvatarChanged = false;

                if (_oldPhoto != null)
                {
                    PhotoSource = DependencyService.Get<ImageStrg>().GetImageStrgPath(string.Format("{0}.png", _logicModel.Id));
                }
                else
                {
                    PhotoSource = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
                }
                _oldPhoto = null;
            }

            this._numbers.Clear();
            // Cleared so that the rebuild takes the favourite only from a stored number flagged
            // IsFavourite.
            this.FavoriteNumber = null;

            int countOfNums = 0;

            foreach (NumberModel number in _logicModel.NumbersList)
            {
                AddNumber(new NumberItem(number));

                countOfNums += (number.IsDeleted) ? 0 : 1;
            }

            if (FavoriteNumber != null)
            {
                FavoriteNumber.IsExpandable = (countOfNums > 1);
            }

            // Numbers may still hold old items at this point; LoadAllNumbers clears it and refills
            // it, expanded, with the rebuilt ones.
            LoadAllNumbers();
        }

        public void CancelCreate()
        {
            // A picked photo's file is deleted before the source is cleared.
            if (_isAvatarChanged && PhotoSource.Length > 0)
            {
                File.Delete(PhotoSource);
            }
            PhotoSource = "";
            _isAvatarChanged = false;

            // Each number's CalculateTime handler is removed from NumbersManager's
            // OnRatesLoadedCallBack, so the manager stops calling into the numbers of a contact
            // that is not created.
            foreach (NumberItem nItem in _numbers)
            {
                NumbersManager.GetInstance().OnRatesLoadedCallBack -= nItem.CalculateTime;
            }
        }

        /// <summary>
        /// Adds the number to _numbers and decides whether it is shown: a favourite replaces the
        /// shown list with itself alone, and any other number is shown only when nothing is shown
        /// yet. Example: adding a plain number after the favourite leaves one row, Height 66 and
        /// EditHeight 70.
        /// </summary>
        public void AddNumber(NumberItem number)
        {
            this._numbers.Add(number);
            number.ContactViewModel = this;

            if (number.IsFavourite)
            {
                this.FavoriteNumber = number;
                Numbers.Clear();
                Numbers.Add(FavoriteNumber);
            }

            if (Numbers.Count < 1)
            {
                Numbers.Add(number);
            }

            CalculateHeight();
            CalculateEditHeight();
        }

        /// <summary>
        /// Restores the read-only list after editing. It stays collapsed to the favourite unless
        /// more than one row was shown when LoadAllNumbers ran, in which case every non-deleted
        /// number is shown again.
        /// </summary>
        public void ReloadNumbersAfterEdit()
        {
            Numbers.Clear();
            if (FavoriteNumber != null)
            {
                Numbers.Add(FavoriteNumber);
            }

            if (_lastShowedCount > 1)
            {
                // Inserting at index 0 reverses the order and leaves the favourite last: _numbers
                // F, A, B gives B, A, F.
                foreach (NumberItem number in _numbers)
                {
                    if (!number.Equals(FavoriteNumber) && !number.IsDeleted)
                    {
                        Numbers.Insert(0, number);
                    };
                }
            }

            if(FavoriteNumber != null)
            {
                // Rotate marks the favourite's expand state: 180 when other rows are shown, 0 when
                // it stands alone.
                FavoriteNumber.Rotate = (Numbers.Count == 1) ? 0 : 180;
            }
            // Reset so that a later reload without a new LoadAllNumbers comes back collapsed.
            _lastShowedCount = 0;
            CalculateHeight();
            CalculateEditHeight();
        }

        /// <summary>
        /// Read-only rows count 66 units each, so three rows give 198; setting Height also calls
        /// OnHeightChanged.
        /// </summary>
        private void CalculateHeight()
        {
            this.Height = Numbers.Count * 66;
        }

        /// <summary>
        /// Edit rows count 70 units each, so three rows give 210.
        /// </summary>
        private void CalculateEditHeight()
        {
            this.EditHeight = Numbers.Count * 70;
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs under the default
        /// equality comparer, running onChanged just before the event; returns whether anything
        /// changed. The caller's member name fills propertyName, so setters need not pass it.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();

            OnPropertyChanged(propertyName);
            return true;
        }
        /// <summary>
        /// Expands the list for editing with every non-deleted number, favourite last, after noting
        /// how many rows were shown so that ReloadNumbersAfterEdit can restore that state. Only
        /// EditHeight is recomputed; Height is left as it was.
        /// </summary>
        public void LoadAllNumbers()
        {
            _lastShowedCount = Numbers.Count;
            Numbers.Clear();
            if (FavoriteNumber != null)
            {
                Numbers.Add(FavoriteNumber);
            }

            foreach(NumberItem number in _numbers)
            {
                if (!number.Equals(FavoriteNumber) && !number.IsDeleted)
                {
                    Numbers.Insert(0, number);
                };
            }

            if (FavoriteNumber != null)
            {
                FavoriteNumber.Rotate = (Numbers.Count > 1) ? 180 : 0;
            }

            CalculateEditHeight();
        }

        /// <summary>
        /// Same rebuild as LoadAllNumbers, but it leaves _lastShowedCount untouched.
        /// </summary>
        public void LoadAllNumbersAfterCreate()
        {
            Numbers.Clear();
            
            if (FavoriteNumber != null)
            {
                Numbers.Add(FavoriteNumber);
            }

            foreach (NumberItem number in _numbers)
            {
                if (!number.Equals(FavoriteNumber) && !number.IsDeleted)
                {
                    Numbers.Insert(0, number);
                };
            }

            if (FavoriteNumber != null)
            {
                FavoriteNumber.Rotate = (Numbers.Count > 1) ? 180 : 0;
            }

            CalculateEditHeight();
        }

        /// <summary>
        /// Toggles between collapsed and expanded. With one row shown, the other non-deleted
        /// numbers are inserted before it; otherwise the list is cut back to the favourite, or left
        /// empty if there is none. Rotate flips between 0 and 180 on every call, and Height follows
        /// the new row count.
        /// </summary>
        public void ShowOrHideItems()
        {
            if (Numbers.Count == 1)
            {
                foreach (NumberItem number in _numbers)
                {
                    if (!number.Equals(FavoriteNumber) && !number.IsDeleted)
                    {
                        Numbers.Insert(0, number);
                    };
                }
            }
            else
            {
                Numbers.Clear();
                if (FavoriteNumber != null)
                {
                    Numbers.Add(FavoriteNumber);
                }
            }

            if (FavoriteNumber != null)
            {
                FavoriteNumber.Rotate = (FavoriteNumber.Rotate == 0) ? 180 : 0;
            }
            CalculateHeight();
        }

        /// <summary>
        /// Builds one edit card per item of _numbers, deleted ones included; whether each card is
        /// visible comes from its IsDeleted binding.
        /// </summary>
        public List<View> GetNumbersEditView()
        {
            List<View> list = new List<View>();

            foreach (NumberItem number in _numbers)
            {
                list.Add(CreateNumberView(number));
            }

            return list;
        }

        /// <summary>
        /// Does nothing if the item is already the favourite; otherwise it clears the flag on every
        /// item of _numbers, so that only this item keeps it there.
        /// </summary>
        private void MakeFavorite(NumberItem item)
        {
            if (!item.IsFavourite)
            {
                foreach (NumberItem number in _numbers)
                {
                    number.IsFavourite = false;
                }
                item.IsFavourite = true;
                FavoriteNumber = item;
            }
        }

        /// <summary>
        /// Builds the edit card for one number; every binding uses that number as its source, so
        /// the card follows that item and no other.
        /// </summary>
        private View CreateNumberView(NumberItem number)
        {
            StackLayout numberLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor = Color.FromHex("#F3F3F3"),
                Padding = new Thickness(0, 0, 0, 25),
                Margin = new Thickness(0, 0.5, 0, 0)
            };

            // The whole card's visibility follows IsDeleted through BooleanConverter.
            numberLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDeleted", converter: new BooleanConverter(), source: number));

            StackLayout borderLayout = new StackLayout()
            {
                Margin = new Thickness(0, 0, 0, 25),
                Padding = new Thickness(0, 0.5, 0, 0),
                BackgroundColor = Color.FromHex("#DCDCDC"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            numberLayout.Children.Add(borderLayout);

            Frame mainFrame = new Frame()
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(10, 5, 10, 5),
                CornerRadius = 8,
                IsClippedToBounds = true,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasShadow = false
            };

            numberLayout.Children.Add(mainFrame);

            //main layout
            StackLayout numberContentLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            mainFrame.Content = numberContentLayout;

            //Image

            Frame imageFrame = new Frame()
            {
                CornerRadius = 8,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                HasShadow = false,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsClippedToBounds = true,
                InputTransparent = true
            };

            numberContentLayout.Children.Add(imageFrame);

            Image image = new Image()
            {
                WidthRequest = 40,
                HeightRequest = 25
            };
            // The flag image follows the item's Flag property.
            image.SetBinding(Image.SourceProperty, new Binding("Flag", source: number));
            imageFrame.Content = image;

            //Country

            GeneralEntry countryEntry = new GeneralEntry()
            {
                BackgroundColor = Color.FromHex("#E1E1E1"),
                FontSize = 18,
                Placeholder = "        Choose country",
                HeightRequest = 42,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
                PlaceholderColor = Color.FromHex("#999a95")
            };

            // The country name is display only: the entry is InputTransparent, so a tap is not
            // taken by it and reaches numberContentLayout, whose recognizer calls
            // EditFlagListener.
            countryEntry.SetBinding(Entry.TextProperty, new Binding("CountryName", source: number));
            numberContentLayout.Children.Add(countryEntry);


            StackLayout stackLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 20,
                Margin = new Thickness(0, 0, 5, 0),
                InputTransparent = true
            };
            numberContentLayout.Children.Add(stackLayout);

            SvgCachedImage dropDownIcon = new SvgCachedImage()
            {
                Source = "drop_down.svg",
                WidthRequest = 15,
                HeightRequest = 15,
                VerticalOptions = LayoutOptions.Center
            };
            stackLayout.Children.Add(dropDownIcon);

            // Number
            Frame fieldFrame = new Frame()
            {
                CornerRadius = 8,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 25, 0, 0),
                HasShadow = false,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsClippedToBounds = true,
            };

            numberLayout.Children.Add(fieldFrame);

            StackLayout numberFieldLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            fieldFrame.Content = numberFieldLayout;

            Label labelPrefix = new Label()
            {
                BackgroundColor = Color.FromHex("#E1E1E1"),
                FontSize = 18,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 42,
                WidthRequest = 90,
            };
            // The prefix is shown as a label and cannot be typed.
            labelPrefix.SetBinding(Label.TextProperty, new Binding("Prefix", source: number));
            numberFieldLayout.Children.Add(labelPrefix);

            GeneralEntry numField = new GeneralEntry()
            {
                Placeholder = "Phone number",
                HeightRequest = 42,
                TextColor = Color.Black,
                FontSize = 18,
                Margin = new Thickness(0, 4, 0, 0),
                PlaceholderColor = Color.FromHex("#999a95"),
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Keyboard = Keyboard.Telephone
            };

            // The phone number entry is the only field on the card that takes typing; Entry.Text
            // binds two-way by default, so edits go straight into the item's Number.
            numField.SetBinding(Entry.TextProperty, new Binding("Number", source: number));
            numberFieldLayout.Children.Add(numField);

            Frame checkFrame = new Frame()
            {
                CornerRadius = 8,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 25, 0, 0),
                HasShadow = false,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsClippedToBounds = true,
            };

            numberLayout.Children.Add(checkFrame);

            StackLayout typeLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            checkFrame.Content = typeLayout;

            GeneralEntry typeEntry = new GeneralEntry()
            {
                WidthRequest = 260,
                BackgroundColor = Color.FromHex("#E1E1E1"),
                FontSize = 18,
                Placeholder = "Choose phonetype",
                PlaceholderColor = Color.FromHex("#999a95"),
                HeightRequest = 42,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true
            };
            // The phone type is display only as well; taps on its row go to typeLayout's
            // recognizer and from there to EditTypeListener.
            typeEntry.SetBinding(Entry.TextProperty, new Binding("PhoneTypeString", source: number));

            typeLayout.Children.Add(typeEntry);
            StackLayout typeIconLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                WidthRequest = 20,
                Margin = new Thickness(0, 0, 5, 0),
                InputTransparent = true
            };
            typeLayout.Children.Add(typeIconLayout);

            SvgCachedImage iconTypeDropDown = new SvgCachedImage()
            {
                Source = "drop_down.svg",
                WidthRequest = 15,
                HeightRequest = 15,
                VerticalOptions = LayoutOptions.Center
            };
            typeIconLayout.Children.Add(iconTypeDropDown);

            StackLayout favLayout = new StackLayout()
            {
                Padding = new Thickness(10, 18, 10, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            numberLayout.Children.Add(favLayout);

            SvgCachedImage favoriteImage = new SvgCachedImage()
            {
                Source = "fav_number.svg",
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 19,
                HeightRequest = 19,
                HorizontalOptions = LayoutOptions.Center
            };

            SvgCachedImage notFavoriteImage = new SvgCachedImage()
            {
                Source = "fav_number.svg",
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 19,
                HeightRequest = 19,
                HorizontalOptions = LayoutOptions.Center
            };
            // Both favourite icons use fav_number.svg; this one is recoloured to #DCDCDC.
            CustomizerOfUIElements.GetInstance().ChangeSVGColor("#DCDCDC", notFavoriteImage.Transformations);

            // favoriteImage shows while IsFavourite is true; notFavoriteImage's visibility goes
            // through BooleanConverter, as the card's own visibility does with IsDeleted.
            notFavoriteImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFavourite", converter: new BooleanConverter(), source: number));
            favoriteImage.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFavourite", source: number));

            favLayout.Children.Add(favoriteImage);
            favLayout.Children.Add(notFavoriteImage);

            Label favLabel = new Label()
            {
                Text = "Make favorite",
                FontSize = 13,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#FFC700"),
                FontAttributes = FontAttributes.Bold
            };
            favLayout.Children.Add(favLabel);



            Label deleteLabel = new Label()
            {
                Text = "Delete number",
                FontSize = 13,
                Margin = new Thickness(20, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#E9000F"),
                FontAttributes = FontAttributes.Bold
            };
            favLayout.Children.Add(deleteLabel);

            // Only the labels take the favourite and delete taps, not the icons beside them.
            TapGestureRecognizer favTap = new TapGestureRecognizer();
            favTap.Tapped += (sender, args) =>
            {
                MakeFavorite(number);
            };
            favLabel.GestureRecognizers.Add(favTap);

            TapGestureRecognizer deleteTap = new TapGestureRecognizer();
            deleteTap.Tapped += (sender, args) =>
            {
                DeleteNumber(number);
            };
            deleteLabel.GestureRecognizers.Add(deleteTap);

            // The listeners are called with this card's number when they are set; when none is
            // set, a tap does nothing.
            TapGestureRecognizer flagTap = new TapGestureRecognizer();
            flagTap.Tapped += (sender, args) =>
            {
                EditFlagListener?.Invoke(number);
            };
            numberContentLayout.GestureRecognizers.Add(flagTap);

            TapGestureRecognizer typeTap = new TapGestureRecognizer();
            typeTap.Tapped += (sender, args) =>
            {
                EditTypeListener?.Invoke(number);
            };
            typeLayout.GestureRecognizers.Add(typeTap);


            return numberLayout;
        }

        public long Id
        {
            get
            {
                return this._id;
            }

            set
            {
                SetProperty(ref this._id, value);
            }
        }

        /// <summary>
        /// Each name setter rebuilds Name as first, a space, then last; a null part counts as
        /// empty, so setting FirstName to Ann while LastName is still null gives "Ann " until
        /// LastName arrives.
        /// </summary>
        public string FirstName
        {
            get
            {
                return this._firstName;
            }

            set
            {
                SetProperty(ref this._firstName, value);
                this.Name = FirstName + " " + LastName;
            }
        }

        public string LastName
        {
            get
            {
                return this._lastName;
            }

            set
            {
                SetProperty(ref this._lastName, value);
                this.Name = FirstName + " " + LastName;
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                SetProperty(ref this._name, value);
            }
        }

        public bool IsDeleted
        {
            get
            {
                return this._isDeleted;
            }

            set
            {
                SetProperty(ref this._isDeleted, value);
            }
        }

        public bool IsEnable
        {
            get
            {
                return _isEnable;
            }

            set
            {
                SetProperty(ref this._isEnable, value);
            }
        }

        public string Email
        {
            get
            {
                return this._email;
            }

            set
            {
                SetProperty(ref this._email, value);
            }
        }

        public NumberItem FavoriteNumber
        {
            get
            {
                return this._favoriteNumber;
            }

            set
            {
                SetProperty(ref this._favoriteNumber, value);
            }
        }

        public double Height
        {
            get
            {
                return this._height;
            }

            set
            {
                SetProperty(ref this._height, value);

                OnHeightChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Read-only access to the wrapped AddressBookContact; the reference is set only in the
        /// constructors.
        /// </summary>
        public AddressBookContact LogicModel
        {
            get
            {
                return this._logicModel;
            }
        }

        public double EditHeight
        {
            get
            {
                return this._editHeight;
            }

            set
            {
                SetProperty(ref this._editHeight, value);
            }
        }

        /// <summary>
        /// Invoked by a tap on a card's country row, with that card's number; EditTypeListener does
        /// the same for the type row.
        /// </summary>
        public Views.EditNumber EditFlagListener { get; set; }

        public Views.EditNumber EditTypeListener { get; set; }

        /// <summary>
        /// Holds a file path; CancelCreate deletes the file it names when an avatar was picked, and
        /// SaveThisContact passes it through null so that the binding sees a change.
        /// </summary>
        public string PhotoSource
        {
            get
            {
                return _photoSource;
            }

            set
            {
                SetProperty(ref this._photoSource, value);
            }
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name, which defaults to the calling member.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
