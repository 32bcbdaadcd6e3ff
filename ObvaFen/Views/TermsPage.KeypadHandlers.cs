/*
 * Keypad gesture handlers forward the open-button click and the close swipe to commands on the
 * keyboard view model, always passing null as the command parameter.
 */
using ObvaFen.CustomRenders;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	[XamlFilePath ("Views\\TermsPage.xaml")]
	public partial class TermsPage : ContentPage
	{
		/// <summary>
		/// Opens the keypad.
		/// </summary>
		private void SlideBttn_OnClicked(object sender, EventArgs e)
		{
			_keyboardViewModel.SlideOpenCommand.Execute(null);
		}

		/// <summary>
		/// A swipe closes the keypad by running the same command as a close tap.
		/// </summary>
		private void CloseSwiped(object sender, SwipedEventArgs e)
		{
			_keyboardViewModel.CloseTappedCommand.Execute(null);
		}
	}



}
