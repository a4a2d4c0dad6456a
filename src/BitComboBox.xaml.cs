using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Controls;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Editor of a bit-list parameter: one check box per bit, the closed box shows the value.
    /// </summary>
    public partial class BitComboBox : ComboBox
    {
        public new ObservableCollection<SelectableObject> ItemsSource { get; } = new ObservableCollection<SelectableObject>();

        /// <summary>
        /// Raised when a bit is ticked or unticked.
        /// </summary>
        public new event EventHandler SelectionChanged;

        public BitComboBox()
        {
            InitializeComponent();
            ItemsSource.CollectionChanged += ItemsSource_CollectionChanged;
            base.ItemsSource = ItemsSource;
            ShowValue();
        }

        /// <summary>
        /// The sum of 1 &lt;&lt; BitNumber over the ticked items; set ticks exactly the bits set in
        /// the value.
        /// </summary>
        public int Value
        {
            get
            {
                int value = 0;
                foreach (var item in ItemsSource)
                {
                    if (item.IsSelected)
                        value += 1 << item.BitNumber;
                }
                return value;
            }
            set
            {
                foreach (var item in ItemsSource)
                {
                    item.IsSelected = (value & (1 << item.BitNumber)) != 0;
                }
                ShowValue();
            }
        }

        private void ShowValue()
        {
            Text = Value.ToString();
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (SelectableObject item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ShowValue();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Items are ticked, not selected; a selected row would replace the value text.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedIndex >= 0)
            {
                SelectedIndex = -1;
                ShowValue();
            }
        }
    }
}
