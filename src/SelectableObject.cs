/*
 * Wraps a ParamValue with a bindable selection flag and exposes its number, text and a combined
 * bit label; changes to IsSelected notify listeners.
 */
using System.ComponentModel;

namespace FrequencyConverterMonitor
{
    public class SelectableObject : INotifyPropertyChanged
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises the event only on an actual change, so reassigning the same value stays
                // silent.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public int BitNumber => (int)Value.Value;
        public string Text => Value.Text;
        /// <summary>
        /// A BitNumber of 3 with text "Ready" gives "Бит 3 : Ready".
        /// </summary>
        public string Text2 => "Бит " + BitNumber + " : " + Value.Text;

        public ParamValue Value { get; set; }

        public SelectableObject(ParamValue pValue)
        {
            Value = pValue;
        }

        public SelectableObject(ParamValue pValue, bool isSelected)
        {
            // No handler can be attached during construction, so nothing is notified here.
            IsSelected = isSelected;
            Value = pValue;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
