/*
 * A WPF panel that shows one frequency converter, described by a DeviceInfo. Init stores the
 * device in Info and builds the caption and value TextBlocks for the main parameters, the slide
 * parameters, the inputs and the outputs. It writes each pair back onto its SlideParam, so other
 * code can update the values in place. UpdateState and UpdateErrorList show the communication
 * state and the active errors, and the buttons pass commands and window actions to Info. Init must
 * run before any other member that reads Info.
 */
namespace FrequencyConverterMonitor {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Логика взаимодействия для FCSlide.xaml
    /// </summary>
    public partial class FCSlide : UserControl {

        /// <summary>
        /// Set by Init. The event handlers and UpdateErrorList read it, and most of them do not
        /// guard against null.
        /// </summary>
        public DeviceInfo Info { get; set; }

        SolidColorBrush bFFA0C7EE = new SolidColorBrush(Color.FromRgb(160, 199, 238));
        /// <summary>
        /// Reused pool of error TextBlocks. It only grows, so an entry is recreated only when more
        /// errors are active at once than ever before.
        /// </summary>
        List<TextBlock> errorList = new List<TextBlock>();
        /// <summary>
        /// Number of error lines last placed in spErrorList. It starts at -1, so the first
        /// UpdateErrorList call always builds the panel, even when no error is active.
        /// </summary>
        int errorListCount = -1;

        #region CONSTRUCTORS

        public FCSlide() {
            InitializeComponent();
        }

        #endregion CONSTRUCTORS

        /// <summary>
        /// When the device is inactive, this restores the plain caption and clears the status
        /// suffix. When it is active, Normal clears the suffix and each of the four fault states
        /// sets its own. Any other state value leaves the previous suffix in place. The error panel
        /// is refreshed on every call.
        /// </summary>
        internal void UpdateState(bool active, ComminicationState state) {
            if (!active) {
                tbCaption.Text = Info.Name;
                tbErrorText.Text = "";
            }
            else {
                if (state == ComminicationState.Normal) {
                    tbErrorText.Text = "";
                }
                else {
                    if (state == ComminicationState.ErrorResponse) tbErrorText.Text = " - Неверный ответ";
                    if (state == ComminicationState.Fault) tbErrorText.Text = " - Ошибка";
                    if (state == ComminicationState.NotResponse) tbErrorText.Text = " - Нет ответа";
                    if (state == ComminicationState.PortError) tbErrorText.Text = " - Ошибка открытия порта";
                }
            }

            UpdateErrorList();
        }

        public void Init(DeviceInfo info) {

            // Info is assigned before IsChecked is set. The Checked handler fired by that setter
            // then finds Info present and writes the same value back.
            Info = info;

            tbCaption.Text = info.Name;
            cbActive.IsChecked = info.Active;

            //Параметры
            gMainParams.Children.Clear();
            // Rows and children are cleared first, so calling Init again for another device
            // rebuilds the grid instead of adding to it.
            gMainParams.RowDefinitions.Clear();

            for (int i = 0; i < info.Config.MainParams.Count; i++) {
                SlideParam item = info.Config.MainParams[i];

                item.txCaption = new TextBlock();
                item.txValue = new TextBlock();
                // Only main-parameter values are clickable. The Border carries the click handler
                // and the Tag, because the Border is the element the handler receives as sender.
                Border bValue = new Border();

                bValue.Cursor = System.Windows.Input.Cursors.Hand;
                bValue.Padding = new Thickness(1);
                bValue.Tag = item;
                item.txValue.Tag = item;

                bValue.Child = item.txValue;
                bValue.MouseLeftButtonDown += TxValue_MouseLeftButtonDown;

                item.txCaption.HorizontalAlignment = HorizontalAlignment.Left;
                item.txValue.HorizontalAlignment = HorizontalAlignment.Center;

                item.txCaption.VerticalAlignment = VerticalAlignment.Center;
                item.txValue.VerticalAlignment = VerticalAlignment.Center;

                item.txCaption.Text = item.Caption;
                // Placeholder shown until other code writes a value through item.txValue.
                item.txValue.Text = "????";

                Grid.SetColumn(item.txCaption, 0);
                Grid.SetColumn(bValue, 1);
                Grid.SetRow(item.txCaption, i);
                Grid.SetRow(bValue, i);

                // Each parameter gets a fixed 35-pixel row, so row i matches the index set above.
                // For example, three params give rows 0..2, 105 px in total.
                gMainParams.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(35, GridUnitType.Pixel) });

                gMainParams.Children.Add(item.txCaption);
                gMainParams.Children.Add(bValue);
            }

            gSlideParams.Children.Clear();
            gSlideParams.RowDefinitions.Clear();
            for (int i = 0; i < info.Config.SlideParams.Count; i++) {
                SlideParam item = info.Config.SlideParams[i];

                item.txCaption = new TextBlock();
                item.txValue = new TextBlock();

                item.txValue.HorizontalAlignment = HorizontalAlignment.Center;

                item.txCaption.VerticalAlignment = VerticalAlignment.Center;
                item.txValue.VerticalAlignment = VerticalAlignment.Center;

                item.txCaption.Margin = new Thickness(1, 1, 5, 1);
                item.txValue.Margin = new Thickness(1, 1, 5, 1);

                item.txCaption.Text = item.Caption;
                item.txValue.Text = "????";

                Grid.SetColumn(item.txCaption, 0);
                Grid.SetColumn(item.txValue, 1);
                Grid.SetRow(item.txCaption, i);
                Grid.SetRow(item.txValue, i);

                gSlideParams.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(25, GridUnitType.Pixel) });

                gSlideParams.Children.Add(item.txCaption);
                gSlideParams.Children.Add(item.txValue);
            }

            //Входной сигнал

            gIn.Children.Clear();
            // Clearing gIn also detaches bInBorder. It is re-added below and spans every input
            // column, so with 3 inputs its ColumnSpan is 3.
            gIn.ColumnDefinitions.Clear();
            if (info.Config.Inputs.Count > 0) {

                Grid.SetColumn(bInBorder, 0);
                Grid.SetColumnSpan(bInBorder, info.Config.Inputs.Count);
                gIn.Children.Add(bInBorder);
                for (int i = 0; i < info.Config.Inputs.Count; i++) {
                    SlideParam item = info.Config.Inputs[i];

                    item.txCaption = new TextBlock();
                    item.txValue = new TextBlock();

                    item.txCaption.HorizontalAlignment = HorizontalAlignment.Center;
                    item.txValue.HorizontalAlignment = HorizontalAlignment.Center;

                    item.txCaption.VerticalAlignment = VerticalAlignment.Center;
                    item.txValue.VerticalAlignment = VerticalAlignment.Center;

                    item.txCaption.Text = item.Caption;
                    item.txValue.Text = "????";

                    Border brCaption = ToBorder(item.txCaption);
                    Border brValue = ToBorder(item.txValue);

                    brCaption.Padding = new Thickness(2);
                    brValue.Padding = new Thickness(2);

                    Grid.SetColumn(brCaption, i);
                    Grid.SetColumn(brValue, i);
                    Grid.SetRow(brCaption, 1);
                    // Captions go in grid row 1 and values in row 2, with one equal star-width
                    // column per input.
                    Grid.SetRow(brValue, 2);

                    gIn.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    gIn.Children.Add(brCaption);
                    gIn.Children.Add(brValue);
                }
            }

            //Выходной сигнал

            gOut.Children.Clear();
            gOut.ColumnDefinitions.Clear();
            if (info.Config.Outputs.Count > 0) {
                // Same layout as the inputs: bOutBorder spans all output columns, with captions in
                // row 1 and values in row 2.
                gOut.Children.Add(bOutBorder);
                Grid.SetColumn(bOutBorder, 0);
                Grid.SetColumnSpan(bOutBorder, info.Config.Outputs.Count);

                for (int i = 0; i < info.Config.Outputs.Count; i++) {
                    SlideParam item = info.Config.Outputs[i];

                    item.txCaption = new TextBlock();
                    item.txValue = new TextBlock();
                    item.txValue.Tag = item;

                    item.txCaption.HorizontalAlignment = HorizontalAlignment.Center;
                    item.txValue.HorizontalAlignment = HorizontalAlignment.Center;

                    item.txCaption.VerticalAlignment = VerticalAlignment.Center;
                    item.txValue.VerticalAlignment = VerticalAlignment.Center;

                    item.txCaption.Text = item.Caption;
                    item.txValue.Text = "????";

                    Border brCaption = ToBorder(item.txCaption);
                    Border brValue = ToBorder(item.txValue);

                    brCaption.Padding = new Thickness(2);
                    brValue.Padding = new Thickness(2);

                    Grid.SetColumn(brCaption, i);
                    Grid.SetColumn(brValue, i);
                    Grid.SetRow(brCaption, 1);
                    Grid.SetRow(brValue, 2);

                    gOut.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                    gOut.Children.Add(brCaption);
                    gOut.Children.Add(brValue);
                }
            }
        }

        /// <summary>
        /// Opens the parameter input dialog for the SlideParam stored in the clicked Border's Tag,
        /// with the device passed along.
        /// </summary>
        private void TxValue_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {

            SlideParam param = (sender as FrameworkElement).Tag as SlideParam;
            InputParamWindow inputParamWindow = new InputParamWindow();
            inputParamWindow.ShowDialog(Info, param);
        }

        /// <summary>
        /// Fills the pooled TextBlocks in order with the text of each error whose Is flag is set. A
        /// Text is assigned only when it differs. The stack panel is rebuilt only when the count of
        /// active errors changes: header, the active error lines, then the reset button. Example:
        /// with 2 active errors last time and 2 different ones now, the two texts are replaced in
        /// place and the panel is not rebuilt. Those same TextBlocks are already its children.
        /// </summary>
        public void UpdateErrorList() {
            int errorCount = 0;
            foreach (var item in Info.Config.Errors) {
                if (item.Is) {
                    if (errorList.Count == errorCount) {
                        errorList.Add(new TextBlock() { Margin = new Thickness(3) });
                    }
                    if (errorList[errorCount].Text != item.Text) {
                        errorList[errorCount].Text = item.Text;
                    }

                    errorCount++;
                }
            }

            if (errorListCount != errorCount) {
                // BeginInit and EndInit bracket the clear and refill, so the panel is rebuilt as
                // one batch.
                spErrorList.BeginInit();
                spErrorList.Children.Clear();
                spErrorList.Children.Add(tbErrorHeader);
                for (int i = 0; i < errorCount; i++) {
                    spErrorList.Children.Add(errorList[i]);

                }

                spErrorList.Children.Add(bResetError);
                spErrorList.EndInit();
                errorListCount = errorCount;
            }
        }

        public TextBlock CreateTextBlock(string text) {
            return new TextBlock() { Text = text };
        }



        /// <summary>
        /// Wraps the TextBlock in a 1-pixel black border. The TextBlock becomes the Border's child,
        /// so it must not already have a parent element.
        /// </summary>
        public Border ToBorder(TextBlock tb) {
            return new Border() { Child = tb, BorderBrush = new SolidColorBrush(Colors.Black), BorderThickness = new Thickness(1) };
        }

        /// <summary>
        /// Close, Hide and settings actions go straight to Info. Only the first two tolerate an
        /// unset Info.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            Info?.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            Info?.Hide();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e) {
            Info.ShowSettings();
        }

        /// <summary>
        /// Opens the device editor for Info, then saves the project through the main window once
        /// EditDevice returns.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e) {

            DeviceWindow window = new DeviceWindow();
            window.EditDevice(Info);
            Info.MainWindow.ProjectSave();

        }

        /// <summary>
        /// Checked and Unchecked both copy the checkbox state into Info.Active. The null guard
        /// skips changes raised while Info is not yet set.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            if (Info != null) {
                Info.Active = cbActive.IsChecked == true;
            }
        }

        private void cbActive_Unchecked(object sender, RoutedEventArgs e) {
            if (Info != null) {
                Info.Active = cbActive.IsChecked == true;
            }
        }

        /// <summary>
        /// Handlers 4 to 7 send the Run, Stop, Back and ErrorReset commands to the device.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e) {
            Info.RunCmd(CommandType.Run);
        }

        private void Button_Click_5(object sender, RoutedEventArgs e) {
            Info.RunCmd(CommandType.Stop);
        }

        private void Button_Click_6(object sender, RoutedEventArgs e) {
            Info.RunCmd(CommandType.Back);
        }

        private void Button_Click_7(object sender, RoutedEventArgs e) {
            Info.RunCmd(CommandType.ErrorReset);
        }

    }
}
