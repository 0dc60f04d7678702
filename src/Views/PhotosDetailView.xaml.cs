/*
 * Shows photo details for a PhotosViewModel. A PhotosDetailViewModel is built from it when the
 * control loads and disposed when it unloads, and DataContext follows that view model, staying
 * null while none exists.
 */
using Power_Quality_Analyser.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Power_Quality_Analyser.Views
{
    public partial class PhotosDetailView : UserControl
    {
        public PhotosViewModel PhotosVM { get; set; }
        public PhotosDetailViewModel ViewModel { get; set; }
        public PhotosDetailView(PhotosViewModel photosVM)
        {
            InitializeComponent();
            PhotosVM = photosVM;
            ViewModel = null;
            this.DataContext = ViewModel;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // An existing view model is kept if Loaded fires again with no Unloaded between.
            if (ViewModel == null)
            {
                ViewModel = new PhotosDetailViewModel(PhotosVM);
                this.DataContext = ViewModel;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ViewModel?.Dispose();
            ViewModel = null;
            this.DataContext = null;
        }
    }
}
