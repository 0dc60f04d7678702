/*
 * Holds three text values for data binding. Each setter stores a new string and raises
 * PropertyChanged with the property's name, but does nothing when the new string equals the stored
 * one, so an identical write causes no UI refresh.
 */
using System.ComponentModel;

namespace Power_Quality_Analyser.Views
{
    public class HarmonicCurrentItem : INotifyPropertyChanged
    {
        private string _label;
        private string _value;
        private string _tag;

        public string Label
        {
            get => _label;
            set { if (_label != value) { _label = value; OnPropertyChanged(nameof(Label)); } }
        }

        public string Value
        {
            get => _value;
            set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
        }

        public string Tag
        {
            get => _tag;
            set { if (_tag != value) { _tag = value; OnPropertyChanged(nameof(Tag)); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
