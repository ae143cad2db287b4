/*
 * Builds a modal dialog in code where the user either lets the instrument's serial port be found
 * automatically or picks one from the ports currently present. An optional row chooses an offload
 * baud rate by list index. The caller passes the previous choices in, shows the window, and reads
 * the results back through getComSelection and getBaudSelection once it closes. The info field is
 * reused for each label it creates, so afterwards it refers to the port-list label, which the
 * checkbox handlers dim or restore.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AlvaLix
{
    public class ComSettings : Window
    {
        ComboBox Coms;
        ComboBox Baud;       
        Label info;
        CheckBox AutoSearch;
        Grid layout;

        /// <summary>
        /// PreviousBaud is an index into the baud list, not a rate; any value outside 0–5,
        /// including the default -1, leaves out the baud row entirely.
        /// </summary>
        public ComSettings(Boolean b_auto, String PreviousCom, int PreviousBaud = -1, Boolean DisableBaudSelection = false)
        {
            Height = 175;
            MinHeight = 175;
            Width = 460;
            MinWidth = 460;
            Title = "Communication Settings";
            Background = (SolidColorBrush) (new BrushConverter().ConvertFrom("#FFF3F3F3"));
            int buttonRow = 2;

            layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());

            info = new Label();
            info.Content = "Communication Settings";
            info.FontSize = 18;
            info.HorizontalAlignment = HorizontalAlignment.Center;
            info.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(info);
            Grid.SetRow(info, 0);
            
            // For example, PreviousBaud 4 adds a fourth row and preselects "115200"; the window
            // grows to make room for it.
            if (PreviousBaud >= 0 && PreviousBaud<6) 
            {
                Height = 200;
                layout.RowDefinitions.Add(new RowDefinition());
                Grid Offload = new Grid();
                Offload.ColumnDefinitions.Add(new ColumnDefinition());
                Offload.ColumnDefinitions.Add(new ColumnDefinition());

                info = new Label();
                info.Content = "Offload Baud Rate:";
                info.HorizontalAlignment = HorizontalAlignment.Right;
                info.VerticalAlignment = VerticalAlignment.Center;
                Offload.Children.Add(info);
                Grid.SetColumn(info, 0);

                Baud = new ComboBox();
                Baud.Height = 20;
                Baud.Width = 150;
                Baud.VerticalAlignment = VerticalAlignment.Center;
                Baud.HorizontalAlignment = HorizontalAlignment.Center;

                Baud.Items.Add("9600");
                Baud.Items.Add("19200");
                Baud.Items.Add("38400");
                Baud.Items.Add("57600");
                Baud.Items.Add("115200");
                // The order of these six entries is what the index in PreviousBaud and the value
                // returned by getBaudSelection refer to.
                Baud.Items.Add("230400");             
                
                
                if (PreviousBaud < 6)
                    Baud.SelectedIndex = PreviousBaud;

                if (DisableBaudSelection==true)
                    Baud.IsEnabled = false;

                Offload.Children.Add(Baud);
                Grid.SetColumn(Baud, 1);
                layout.Children.Add(Offload);
                Grid.SetRow(Offload, 2);
                
                // The buttons move down one row so they sit below the baud row; without this they
                // would share row 2 with it.
                buttonRow = 3;
            }



            Grid PortSelection = new Grid();
            PortSelection.ColumnDefinitions.Add(new ColumnDefinition());
            PortSelection.ColumnDefinitions.Add(new ColumnDefinition());

            AutoSearch = new CheckBox();
            AutoSearch.Content = "Automatically locate instrument port";
            AutoSearch.VerticalAlignment = VerticalAlignment.Top;
            AutoSearch.HorizontalAlignment = HorizontalAlignment.Right;
            AutoSearch.Unchecked += AutoSearch_Unchecked;
            AutoSearch.Checked += AutoSearch_Checked;
            PortSelection.Children.Add(AutoSearch);
            Grid.SetColumn( AutoSearch, 0);

            // After this assignment info stays bound to this label, which the checkbox handlers
            // then dim or restore.
            info = new Label();
            info.Content = "OR, select from a list of available ports:";
            info.HorizontalAlignment = HorizontalAlignment.Right;
            info.VerticalAlignment = VerticalAlignment.Bottom;
            PortSelection.Children.Add(info);
            Grid.SetColumn(info, 0);

            Coms = new ComboBox();
            Coms.Height = 20;
            Coms.Width = 150;
            Coms.VerticalAlignment = VerticalAlignment.Bottom;
            Coms.HorizontalAlignment = HorizontalAlignment.Center;

            // Only ports present when the dialog opens are listed. If PreviousCom is absent or
            // matches no name, nothing is preselected.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            for (int i=0; i<ports.Count(); i++)
            {
                Coms.Items.Add(ports[i]);
                if (ports[i] == PreviousCom)
                    Coms.SelectedIndex = i;
            }

            PortSelection.Children.Add(Coms);
            Grid.SetColumn(Coms, 1);

            layout.Children.Add(PortSelection);
            Grid.SetRow(PortSelection, 1);


            Grid btns = new Grid();
            btns.ColumnDefinitions.Add(new ColumnDefinition());
            btns.ColumnDefinitions.Add(new ColumnDefinition());

            Button OK_btn = new Button();
            OK_btn.Click += OK_Clicked;
            OK_btn.Height = 22;
            OK_btn.Width = 75;

            Button Cancel_btn = new Button();
            Cancel_btn.Click += Cancel_Clicked;
            Cancel_btn.Height = 22;
            Cancel_btn.Width = 75;

            OK_btn.Content = "OK";
            Cancel_btn.Content = "Cancel";

            btns.Children.Add(OK_btn);
            Grid.SetColumn(OK_btn, 0);
            btns.Children.Add(Cancel_btn);
            Grid.SetColumn(Cancel_btn, 1);

            layout.Children.Add(btns);
            Grid.SetRow(btns, buttonRow);

            // Both branches set the controls directly rather than relying on the Checked/Unchecked
            // handlers. Setting IsChecked to its existing false value raises no event.
            if (b_auto == true)
            {
                AutoSearch.IsChecked = true;

                info.Opacity = .50;
                Coms.IsEnabled = false;
            }
            else
            {
                AutoSearch.IsChecked = false;

                info.Opacity = 1;
                Coms.IsEnabled = true;
            }

            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            this.Content = layout;
            OK_btn.Focus();
        }

        /// <summary>
        /// OK is refused only when manual selection is active and no port is chosen; with auto
        /// search on, an empty list is acceptable.
        /// </summary>
        private void OK_Clicked(Object sender, EventArgs e)
        {
            if ((Boolean)!AutoSearch.IsChecked && Coms.SelectedItem == null)
            {
                MessageBox.Show("You must select a port before continuing. If none are listed, please consult the troubleshooting section of the users manual.", "Select Port", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Setting DialogResult closes a window opened with ShowDialog and becomes that
                // call's return value.
                DialogResult = true;
            }
        }
        private void Cancel_Clicked(Object sender, EventArgs e)
        {
            DialogResult = false;
        }
        
        /// <summary>
        /// Turning auto search off re-enables manual port choice and restores the label's full
        /// opacity.
        /// </summary>
        private void AutoSearch_Unchecked(Object sender, EventArgs e)
        {
            Coms.IsEnabled = true;
            info.Opacity = 1;
        }

        private void AutoSearch_Checked(Object sender, EventArgs e)
        {
            Coms.IsEnabled = false;
            info.Opacity = .50;
        }

        // this function passes back parameter data
        public void getComSelection(ref Boolean m_auto, ref String m_com)
        {
            // The checkbox is two-state, so IsChecked holds true or false here.
            m_auto = (Boolean)AutoSearch.IsChecked;
            // When no port is selected, m_com keeps whatever value the caller passed in, such as
            // an earlier port name.
            if (Coms.SelectedItem != null)
                m_com = Coms.SelectedItem.ToString();
        }

        // this function passes back parameter data
        public int getBaudSelection()
        {
            // Returns -1 when the baud row was never built (Baud is null) or nothing is selected;
            // otherwise an index from 0 to 5 into the rate list.
            int baudindex = -1;
            if(Baud != null && Baud.SelectedItem != null)
                baudindex = Baud.SelectedIndex;
            return baudindex;

        }

    }
}
