/*
 * Edits the print settings of one entry of esp.prg.torrito.parameters in a dialog. On load, the
 * entry's flag bits, name, alignment and separator fill the controls. On confirm, DatiCorretti
 * writes the controls back into the same entry and rebuilds its flag byte, and only then is
 * DialogResult set to true. Cancel writes nothing.
 */
using static Arduino_COM_Commands.ClsEspProtocol;
using System;
using System.Windows;

namespace Arduino_COM_Commands
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Logica di interazione per FrmPrintParam.xaml
    /// </summary>
    public partial class FrmPrintParam : Window
    {
        /// <summary>
        /// All reads and writes of the edited entry go through this object.
        /// </summary>
        private ClsEspProtocol esp;

        /// <summary>
        /// Indexes parameters without a range check, so it has to be a valid position before the
        /// window loads.
        /// </summary>
        private int index;

        public FrmPrintParam(ref ClsEspProtocol protocol, int param_index = 0)
        {
            InitializeComponent();
            index = param_index;
            esp = protocol;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadDataFromProgramming();
        }

        private void LoadDataFromProgramming()
        {
            // PRINT_DISABLE works in reverse: a clear bit means the entry is printed, so the box
            // is ticked when the bit is 0.
            if ((esp.prg.torrito.parameters[index].Flags & (int)printer_jparam.EnumFlags.PRINT_DISABLE) == 0)
                ChkStampa.IsChecked = true;
            else
                ChkStampa.IsChecked = false;

            TxtParamName.Text = Utils.BytesToString(esp.prg.torrito.parameters[index].Name, true, false);
            // The stored alignment is used directly as the combo index, so its values must follow
            // the order of the CmbAlign items.
            CmbAlign.SelectedIndex = esp.prg.torrito.parameters[index].Alignment;
            TxtSeparatore.Text = esp.prg.torrito.parameters[index].Separator.ToString();
            ChkTitleBold.IsChecked = ((esp.prg.torrito.parameters[index].Flags & (int)printer_jparam.EnumFlags.PRINT_TITLE_BOLD) != 0);
            ChkValueBold.IsChecked = ((esp.prg.torrito.parameters[index].Flags & (int)printer_jparam.EnumFlags.PRINT_VALUE_BOLD) != 0);
            ChkTwolines.IsChecked = ((esp.prg.torrito.parameters[index].Flags & (int)printer_jparam.EnumFlags.PRINT_TWO_LINES) != 0);
            ChkPrintSeparator.IsChecked = ((esp.prg.torrito.parameters[index].Flags & (int)printer_jparam.EnumFlags.PRINT_SEPARATOR) != 0);
        }

        /// <summary>
        /// Returns true only after every field has been written. It returns false, with nothing
        /// written, when the separator text is not exactly one character, since Convert.ToChar also
        /// rejects longer text.
        /// </summary>
        public bool DatiCorretti()
        {
            bool retValue;

            try
            {
                // Convert.ToChar throws when the box is empty, before anything is written, and the
                // method returns false, which keeps the dialog open.
                char separator = Convert.ToChar(TxtSeparatore.Text);
                esp.prg.torrito.parameters[index].Name = Utils.StringToBytes(TxtParamName.Text, 40, true);
                esp.prg.torrito.parameters[index].Alignment = (byte)CmbAlign.SelectedIndex;
                esp.prg.torrito.parameters[index].Separator = separator;

                // Starts from zero, so any flag bit not covered by the five checkboxes is cleared
                // on save.
                byte flags = 0x00;
                // Mirrors the load: an unticked Stampa sets PRINT_DISABLE, and an indeterminate
                // checkbox (null) leaves printing enabled.
                if (ChkStampa.IsChecked == false)
                    flags |= (byte)printer_jparam.EnumFlags.PRINT_DISABLE;
                if (ChkTitleBold.IsChecked == true)
                    flags |= (byte)printer_jparam.EnumFlags.PRINT_TITLE_BOLD;
                if (ChkValueBold.IsChecked == true)
                    flags |= (byte)printer_jparam.EnumFlags.PRINT_VALUE_BOLD;
                if (ChkTwolines.IsChecked == true)
                    flags |= (byte)printer_jparam.EnumFlags.PRINT_TWO_LINES;
                if (ChkPrintSeparator.IsChecked == true)
                    flags |= (byte)printer_jparam.EnumFlags.PRINT_SEPARATOR;
                esp.prg.torrito.parameters[index].Flags = flags;

                retValue = true;
            }
            catch (Exception ex)
            {
                // Any exception in the try block shows this separator message.
                MessageBox.Show("Inserire un carattere separatore.");
                retValue = false;
            }

            return retValue;
        }

        private void BtConfirm_Click(object sender, RoutedEventArgs e)
        {
            // On invalid input DialogResult stays unset, so the dialog stays open for correction.
            if (!DatiCorretti())
                return;

            this.DialogResult = true;  // BTN OK clicked! Close this window with DialogResult = true;
        }

        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;  // BTN Cancel clicked! Close this window with DialogResult = false;
        }
    }
}
