/*
 * Lets the user choose which of four providers are enabled and stores each choice in application
 * settings as the string "1" or "0". When the form loads, each checkbox is ticked if its stored
 * value is "1". Pressing the save button writes every checkbox state back, saves the settings and
 * closes the form.
 */
using System;
using System.Windows.Forms;

namespace JalroLor
{
    public partial class Config : Form
    {
        public Config()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each box's CheckState name is compared with "Checked", so any other state is stored as
        /// "0".
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            //sodexo
            if (sodexo_c.CheckState.ToString().Equals("Checked"))
            {
                Properties.Settings.Default.sodexo = "1";
            }
            else
            {
                Properties.Settings.Default.sodexo = "0";
            }
            //multinet
            if (multinet_c.CheckState.ToString().Equals("Checked"))
            {
                Properties.Settings.Default.multinet = "1";
            }
            else
            {
                Properties.Settings.Default.multinet = "0";
            }
            //edenred
            if (edenred_c.CheckState.ToString().Equals("Checked"))
            {
                Properties.Settings.Default.edenred = "1";
            }
            else
            {
                Properties.Settings.Default.edenred = "0";
            }
            //metropol
            if (metropol_c.CheckState.ToString().Equals("Checked"))
            {
                Properties.Settings.Default.metropol = "1";
            }
            else
            {
                Properties.Settings.Default.metropol = "0";
            }
            // Save persists all four values together; without it the changes would not carry over
            // to the next run.
            Properties.Settings.Default.Save();
            Close();
        }

        private void config_Load(object sender, EventArgs e)
        {
            // A stored value other than "1" leaves its box unticked, and any exception skips the
            // remaining boxes without an error.
            try
            {
                if (Properties.Settings.Default.sodexo == "1")
                {
                    sodexo_c.Checked = true;
                }
                if (Properties.Settings.Default.multinet == "1")
                {
                    multinet_c.Checked = true;
                }
                if (Properties.Settings.Default.edenred == "1")
                {
                    edenred_c.Checked = true;
                }
                if (Properties.Settings.Default.metropol == "1")
                {
                    metropol_c.Checked = true;
                }
            }
            catch
            {

            }
        }

        private void metropol_c_CheckedChanged(object sender, EventArgs e)
        {

        }
    }
}
