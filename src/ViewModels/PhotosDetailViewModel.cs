/*
 * Shows one photo record in detail. The constructor decodes the parent PhotosViewModel's byteData
 * as a 640×480 16-bit image. The commands either save that image under a name built from the
 * current record or navigate back through the parent's main view model, and Cleanup drops both
 * references.
 */
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Power_Quality_Analyser.ViewModels
{
    public class PhotosDetailViewModel : ViewModelBase, ICleanable
    {
        public PhotosViewModel PhotosVM { get; set; }
        public BitmapSource bitmapSource { get; set; }
        public ICommand NavBackCommand
        {
            get;
        }
        public ICommand SaveImgCommand
        {
            get;
        }

        public PhotosDetailViewModel(PhotosViewModel photosVM)
        {
            PhotosVM = photosVM;
            bitmapSource = Utils.CreateImageFrom16BitBytes(PhotosVM.byteData, 640, 480);
            NavBackCommand = new RelayCommand(NavBack);
            SaveImgCommand = new RelayCommand(SaveImg);
        }

        private void SaveImg()
        {
            // Time loses slashes, colons and whitespace, so a value like "1/2 3:4" contributes
            // "1234" to the name.
            string fileName = PhotosVM.currentRecord.No + 1 + "_" + PhotosVM.currentRecord.PhotoType + System.Text.RegularExpressions.Regex.Replace(PhotosVM.currentRecord.Time, @"[/:\s]", "");
            DataService.SaveBitmapSource(bitmapSource, "photo", fileName, true, false);
        }

        private void NavBack()
        {
            PhotosVM.mainViewModel.navigationViewModel.NavigateBack();
        }

        public void Dispose()
        {
        }
        public void Cleanup()
        {
            PhotosVM = null;
            bitmapSource = null;
        }
    }
}
