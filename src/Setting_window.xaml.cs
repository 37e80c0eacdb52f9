/*
 * Manages named validation profiles that are kept together in one XML file, profiles.xml, in a
 * folder built from the Documents path and MainWindow.software_branch. On construction the file is
 * loaded, or seeded with a single "default" profile if it is absent. The list is bound to a combo
 * box whose selection drives the rules grid and the static current_profile. The add, edit, save
 * and delete handlers change the in-memory list and then rewrite the whole file. The save button's
 * caption, "ADD" or "SAVE", tells the save handler which action to perform.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;




namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for Setting_window.xaml
    /// </summary>
    public partial class Setting_window : UserControl
    {
        /// <summary>
        /// profile
        /// </summary>
        public static ValidationProfile current_profile = null;

        /// <summary>
        /// current measurement mode default 
        /// </summary>
        public MEASUREMODE current_measure_mode = MEASUREMODE.TRIGGER;


        /// <summary>
        /// Holds the profile being built in ADD mode. It is replaced by a fresh default profile
        /// after each successful add.
        /// </summary>
        private ValidationProfile new_profile;
        /// <summary>
        /// The in-memory copy of every profile. Each change is written back in full by
        /// save_all_profiles.
        /// </summary>
        private ValidationProfileList profile_list;
        private String profile_path = "";
        /// <summary>
        /// Holds a bare file name until the constructor replaces it with the full path under
        /// profile_path.
        /// </summary>
        private String profile_file = "profiles.xml";
        private List<String> sensor_list = new List<string>();

        public Setting_window()
        {
            InitializeComponent();
    
            sensor_list.Add("O2");
            sensor_list.Add("CO2");
            sensor_list.Add("C2H4");
            // Builds the path Documents\<software_branch>\profile, and creates the directory only
            // when it does not exist.
            profile_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\" + MainWindow.software_branch + "\\profile";
            if (!System.IO.Directory.Exists(profile_path))
            {
                System.IO.Directory.CreateDirectory(profile_path);
            }
            profile_file = System.IO.Path.Combine(profile_path, profile_file);
            // On the first run, a list holding one profile named "default" is written, so the file
            // exists on the next start. Otherwise the existing file is deserialized, and malformed
            // XML makes Deserialize throw out of the constructor.
            if (!File.Exists(profile_file))
            {
                profile_list = new ValidationProfileList();
                ValidationProfile tmpprofile = new ValidationProfile();
                tmpprofile.createDefaultProfile("default");
                profile_list.Profiles.Add(tmpprofile);
                save_all_profiles(profile_list, profile_file);
            }
            else
            {
                profile_list = read_profile(profile_file);
            }



            // The combo box shows each profile's ProfileName, and the first profile is selected
            // with its rules shown in the grid.
            profile_name_menu.ItemsSource = profile_list.Profiles;
            profile_name_menu.DisplayMemberPath = "ProfileName";
            profile_name_menu.SelectedIndex = 0;
            // An empty caption is neither ADD nor SAVE, so the first click on either the edit or
            // the add button opens the grid.
            save_profile_button.Content = "";
            rebindDataGrid(profile_list.Profiles[0]);
            hide_grid();
        }

        public ValidationProfileList read_profile(String path)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ValidationProfileList));

            // The reader is disposed once the list has been returned.
            using (StreamReader reader = new StreamReader(path))
            {
                return (ValidationProfileList)ser.Deserialize(reader);
            }
        }


        /// <summary>
        /// Serializes a single profile and overwrites the file at path, since append is false.
        /// </summary>
        public void save_profile(ValidationProfile profile, String path)
        {


            XmlSerializer ser = new XmlSerializer(typeof(ValidationProfile));

            using (StreamWriter writer = new StreamWriter(path, false))
            {
                ser.Serialize(writer, profile);
            }
        }

        /// <summary>
        /// Overwrites the file with the full list, so after a successful write the file matches
        /// profile_list.
        /// </summary>
        public void save_all_profiles(ValidationProfileList l, String path)
        {


            XmlSerializer ser = new XmlSerializer(typeof(ValidationProfileList));

            using (StreamWriter writer = new StreamWriter(path, false))
            {
                ser.Serialize(writer, l);
            }
        }
        /// <summary>
        /// Initialize the current measurement mode
        /// </summary>
        /// <param name="c"></param>
        public void init_mode(ControllerClient c)
        {
            // With no client, the mode radio buttons are disabled and current_measure_mode keeps
            // its previous value, which is TRIGGER by default.
            if (c == null)
            {
                trig_RB.IsEnabled = false;
                cont_RB.IsEnabled = false;
            }
            else
            {
                trig_RB.IsEnabled = true;
                cont_RB.IsEnabled = true;
                current_measure_mode = c.currentMeasurement.measureMode;
            }
        }

        private void edit_profile_button_Click(object sender, RoutedEventArgs e)
        {
            // Works as a toggle. The grid opens in SAVE mode with the selected profile unless it
            // is already open in SAVE mode, in which case it closes. A click while in ADD mode
            // switches the grid to the selected profile.
            if (add_edit_profile_grid.Visibility == Visibility.Collapsed || !save_profile_button.Content.Equals("SAVE"))
            {
                error_lb.Content = "";
                save_profile_button.Content = "SAVE";
                show_grid_full();
                rebindDataGrid((ValidationProfile)profile_name_menu.SelectedItem);

            }
            else
                hide_grid();
            apply_validation_profile_CB.IsChecked = false;
        }

        private void add_profile_button_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors the edit toggle, but for ADD mode. Each opening creates a new profile with
            // the default name "profile_", so rule edits from an earlier unsaved add are dropped.
            if (add_edit_profile_grid.Visibility == Visibility.Collapsed || !save_profile_button.Content.Equals("ADD"))
            {
                error_lb.Content = "";
                save_profile_button.Content = "ADD";
                show_grid_full();
                new_profile = new ValidationProfile();

                new_profile.createDefaultProfile("profile_");
        
                rebindDataGrid(new_profile);

            }
            else
                hide_grid();

            apply_validation_profile_CB.IsChecked = false;
        }

        public void rebindDataGrid(ValidationProfile p)
        {
            profile_name_TB.Text = p.ProfileName;
            // The grid is bound to the profile's own Rules collection, so grid edits change that
            // profile in memory at once. They reach the file on the next save_all_profiles call.
            profile_rules_DG.ItemsSource = p.Rules;
        }
        /// <summary>
        /// save the profile
        /// </summary>
        private void save_profile_button_Click(object sender, RoutedEventArgs e)
        {
            if (save_profile_button.Content.Equals("ADD"))
            {
                // A name is required in both modes; an empty text box only sets the error label.
                if (profile_name_TB.Text.Length > 0)
                {
                    // Names are compared exactly and case-sensitively. After an add, a fresh
                    // profile waits in the grid, so the added one is not added again.
                    foreach (ValidationProfile p in profile_list.Profiles)
                    {
                        if (p.ProfileName.Equals(profile_name_TB.Text))
                        {
                            error_lb.Content = "profile name existed";
                            return;
                   
                        }
              
                    }
               
                    error_lb.Content = "profile added!";
                    new_profile.ProfileName = String.Copy(profile_name_TB.Text);
                    profile_list.Profiles.Add(new_profile);
                    // The file is written before new_profile is replaced, so the added profile is
                    // stored with its edited rules.
                    save_all_profiles(profile_list, profile_file);
                    new_profile = new ValidationProfile();
                    new_profile.createDefaultProfile("profile_");
                    rebindDataGrid(new_profile);

                }
                else
                {
                    error_lb.Content = "profile name cannot be empty";
                }
            }
            else
            {
                if (profile_name_TB.Text.Length > 0)
                {
                    // As on ADD, a name another profile holds is refused.
                    foreach (ValidationProfile p in profile_list.Profiles)
                    {
                        // The selected profile is skipped, so saving it under its unchanged name
                        // is allowed.
                        if (p != (ValidationProfile)profile_name_menu.SelectedItem && p.ProfileName.Equals(profile_name_TB.Text))
                        {
                            error_lb.Content = "profile name existed";
                            return;
                        }
                    }
                    error_lb.Content = "profile saved!";
                    ((ValidationProfile)profile_name_menu.SelectedItem).ProfileName = String.Copy(profile_name_TB.Text);
                    // Writing the whole list stores both the rename and any rule edits made in the
                    // grid.
                    save_all_profiles(profile_list, profile_file);


                }
                else
                {
                    error_lb.Content = "profile name cannot be empty";
                }

            }
        }

        private void profile_name_menu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
       
            // The guard keeps rebindDataGrid from being handed a null profile when nothing is
            // selected.
            if (profile_name_menu.SelectedItem != null) {
                rebindDataGrid((ValidationProfile)profile_name_menu.SelectedItem);
                // This static field is where the chosen profile is exposed outside this control.
                current_profile = (ValidationProfile)profile_name_menu.SelectedItem;
            }
            apply_validation_profile_CB.IsChecked = false;
        }

        /// <summary>
        /// Shows the rules without allowing edits, and hides the name box and the save button.
        /// </summary>
        private void show_grid_readonly()
        {
            add_edit_profile_grid.Visibility = Visibility.Visible;
            profile_rules_DG.IsReadOnly = true;
            profile_name_TB.Visibility = Visibility.Hidden;
            save_profile_button.Visibility = Visibility.Hidden;

        }

        private void hide_grid()
        {
            add_edit_profile_grid.Visibility = Visibility.Collapsed;
  
        }


        /// <summary>
        /// Makes the grid editable and shows the name box and the save button, as both the add and
        /// edit modes require.
        /// </summary>
        private void show_grid_full()
        {
            add_edit_profile_grid.Visibility = Visibility.Visible;
            profile_rules_DG.IsReadOnly = false;

            profile_name_TB.Visibility = Visibility.Visible;
            save_profile_button.Visibility = Visibility.Visible;
        }


        private void delete_profile_button_Click(object sender, RoutedEventArgs e)
        {

            // Deletion is refused when only one profile remains, so the index 0 selected below
            // always exists.
            if (profile_list.Profiles.Count > 1)
            {
                profile_list.Profiles.Remove((ValidationProfile)this.profile_name_menu.SelectedItem);

                error_lb.Content = "profile deleted!";

                profile_name_menu.ItemsSource = profile_list.Profiles;
                profile_name_menu.DisplayMemberPath = "ProfileName";
                // The first profile is selected after removal, and only then is the list written
                // to the file.
                profile_name_menu.SelectedIndex = 0;
                save_all_profiles(profile_list, profile_file);

            }
            else
            {
                error_lb.Content = "must have at least 1 profile!";
            }

            apply_validation_profile_CB.IsChecked = false;
        }


    }
}
