/*
 * Loads a video BIOS ROM into a vBios object and lets the user wipe its UEFI part, copy one in
 * from a donor ROM, activate or deactivate it, request a checksum fix and save the result. Each
 * click handler changes cBios and then calls OnContentChanged, which rebuilds the information text
 * and every button's label and enabled state from cBios's properties. OnContentChanged reads cBios
 * without a null check, so it must only run after Open_Click has loaded a file; the other handlers
 * first check that cBios is not null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using HD7xxx_Series_UEFI_Patch_Tool.Bios;

namespace HD7xxx_Series_UEFI_Patch_Tool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private String filePath { get; set; }
        /// <summary>
        /// Currently loaded ROM; null until Open_Click succeeds, and replaced only when a new file
        /// loads without an exception.
        /// </summary>
        private vBios cBios { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Redraws the panel from scratch: the first assignment resets the text and everything
        /// after it appends, so repeated calls do not pile up old lines.
        /// </summary>
        private void OnContentChanged()
        {
            TextBlock_Description.Text = "Information:\n\n";

            TextBlock_Description.Text += "  BIOS Version: " + cBios.ATOMBIOSVersion + "\n";

            // If reading UEFIVersion throws, the empty catch drops only that line, so the rest of
            // the panel and the buttons are still updated.
            try
            {
                TextBlock_Description.Text += "  UEFI Version: " + cBios.UEFIVersion + "\n";
            }
            catch { }

            // Read once because it decides both the activate button and the add/remove label
            // below.
            bool uefi = cBios.IsValidUEFI;

            // The activated state is checked before validity: an activated image keeps an enabled
            // Deactivate button even if IsValidUEFI is false, while a non-activated image without
            // valid UEFI gets a disabled Activate button.
            if (cBios.IsUEFIActivated == true)
            {
                Button_ActivateUEFI.Content = "Deactivate UEFI";
                Button_ActivateUEFI.IsEnabled = true;
                TextBlock_Description.Text += "  UEFI Enabled\n";
            }
            else
            {
                if (uefi)
                {
                    Button_ActivateUEFI.Content = "Activate UEFI";
                    Button_ActivateUEFI.IsEnabled = true;
                    TextBlock_Description.Text += "  UEFI Disabled\n";
                }
                else
                {
                    Button_ActivateUEFI.Content = "Activate UEFI";
                    Button_ActivateUEFI.IsEnabled = false;
                    TextBlock_Description.Text += "  UEFI Missing\n";
                }
            }

            if (cBios.IsValidChecksum)
            {
                Button_FixChecksum.IsEnabled = false;
                Button_FixChecksum.Content = "Checksum OK";
                TextBlock_Description.Text += "  Checksum OK\n";
            }
            else
            {
                Button_FixChecksum.IsEnabled = true;
                Button_FixChecksum.Content = "Fix Checksum";
                TextBlock_Description.Text += "  Checksum Invalid\n";
            }

            if (uefi)
            {
                Button_AddUEFI.Content = "Remove UEFI";
            }
            else
            {
                Button_AddUEFI.Content = "Add UEFI";
            }

            // Every refresh marks the image as savable; Open_Click and SaveAs_Click disable the
            // button again afterwards.
            Button_SaveAs.IsEnabled = true;
        }

        /// <summary>
        /// Branches on IsValidUEFI: with valid UEFI it wipes the region, otherwise it asks for a
        /// donor ROM and takes that ROM's UEFI list.
        /// </summary>
        private void AddUEFI_Click(object sender, RoutedEventArgs e)
        {
            if (cBios != null)
            {
                if (cBios.IsValidUEFI)
                {
                    // Clean UEFI
                    List<byte> cleanUEFI = new List<byte>(0x10000);
                  
                    // Builds 0x10000 (65536) bytes of 0xFF as the replacement contents.
                    for (int i = 0; i < 0x10000; i++ )
                    {
                        cleanUEFI.Add(0xFF);
                    }

                    cBios.UEFI = cleanUEFI;

                    // Cleared too, so the refreshed panel no longer reports the wiped UEFI as
                    // enabled.
                    cBios.IsUEFIActivated = false;
                }
                else
                {
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                    dlg.Title = "Please select a donor BIOS.";
                    dlg.Filter = "Read-Only Memory (*.rom)|*.rom|All files (*.*)|*.*";

                    if (dlg.ShowDialog() == true)
                    {
                        try
                        {
                            vBios donorBios = new vBios(dlg.FileName);

                            // A donor counts only with valid UEFI and a non-empty version string;
                            // otherwise the throw goes to the catch below, leaving cBios
                            // unchanged.
                            if (donorBios.IsValidUEFI && ( donorBios.UEFIVersion != "" ))
                            {
                                cBios.UEFI = donorBios.UEFI;
                            }
                            else
                            {
                                throw new InvalidOperationException("Donor Bios has no UEFI either");
                            }
                        
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        } 
                    } // Filedialog OK
                }
                // Runs after every branch, including a cancelled dialog or a rejected donor, so
                // the panel matches cBios.
                OnContentChanged();
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Read-Only Memory (*.rom)|*.rom|All files (*.*)|*.*";

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // If the constructor throws, cBios, the path label and the buttons keep their
                    // previous state and only the error box appears.
                    cBios = new vBios(dlg.FileName);

                    TextBlock_Path.Text = dlg.FileName;  
                    filePath = dlg.FileName;

                    OnContentChanged();

                    // Must follow OnContentChanged, which enables Save As; a freshly opened,
                    // unmodified file is not offered for saving.
                    Button_SaveAs.IsEnabled = false;
                    Button_AddUEFI.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (cBios != null)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();               
                dlg.DefaultExt = ".rom";
                dlg.Filter = "Read-Only Memory (*.rom)|*.rom";

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        cBios.SaveToFile(dlg.FileName);

                        // Stays disabled until the next change re-enables it through
                        // OnContentChanged; a failed save leaves it enabled for a retry.
                        Button_SaveAs.IsEnabled = false;

                        MessageBox.Show("This tool neither checks if two BIOS' are compatible nor if the final result is working.\nIf you merged two BIOS', make sure they work on your card individually.\nFlash at your own risk.", "Warning", MessageBoxButton.OK, MessageBoxImage.Information);

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void ActivateUEFI_Click(object sender, RoutedEventArgs e)
        {
            if (cBios != null)
            {
                // Each assignment is read back and the label changes only if the new value took
                // effect; OnContentChanged then rewrites the label from the same property.
                if (cBios.IsUEFIActivated)
                {
                    cBios.IsUEFIActivated = false;

                    if (cBios.IsUEFIActivated == false)
                    {
                        Button_ActivateUEFI.Content = "Activate UEFI";
                    }
                }
                else
                {
                    if (cBios.IsValidUEFI)
                    {
                        cBios.IsUEFIActivated = true;

                        if (cBios.IsUEFIActivated)
                        {
                            Button_ActivateUEFI.Content = "Deactivate UEFI";
                        }
                    }
                    else
                    {
                        MessageBox.Show("No UEFI found", "Error", MessageBoxButton.OK, MessageBoxImage.Error);               
                    }
                }

                OnContentChanged();
            }
        }

        private void FixChecksum_Click(object sender, RoutedEventArgs e)
        {
            if (cBios != null)
            {
                // Assigning true is the request to the vBios; the refresh reads the property back,
                // so the button stays enabled if it still reports invalid.
                cBios.IsValidChecksum = true;

                OnContentChanged();
            }
        }
    }
}
