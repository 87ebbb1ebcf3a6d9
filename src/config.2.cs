/*
 * Lets the user pick which of four options are on: loading the form ticks each checkbox whose
 * stored setting is "1", and the button writes "1" or "0" for each checkbox back to the
 * application settings, saves them and closes the form.
 */
using System;
using System.Windows.Forms;

namespace JalroLor
{
    public partial class config : Form
    {
        public config()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Compares the CheckState name, so only a fully checked box stores "1"; an Indeterminate
        /// box stores "0".
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            string check = sodexo_c.CheckState.ToString();
            if (check.Equals("Checked"))
                Properties.Settings.Default.sodexo = "1";
            else
                Properties.Settings.Default.sodexo = "0";
            check = multinet_c.CheckState.ToString();
            if (check.Equals("Checked"))
                Properties.Settings.Default.multinet = "1";
            else
                Properties.Settings.Default.multinet = "0";
            check = edenred_c.CheckState.ToString();
            if (check.Equals("Checked"))
                Properties.Settings.Default.edenred = "1";
            else
                Properties.Settings.Default.edenred = "0";
            check = metropol_c.CheckState.ToString();
            if (check.Equals("Checked"))
                Properties.Settings.Default.metropol = "1";
            else
                Properties.Settings.Default.metropol = "0";
            // Persists the values so the next load of this form reads them back.
            Properties.Settings.Default.Save();
            this.Close();

        }

        /// <summary>
        /// Only "1" ticks a box; other values leave it unchecked, and any exception while reading
        /// settings is swallowed.
        /// </summary>
        private void config_Load(object sender, EventArgs e)
        {
            try
            {
                if (Properties.Settings.Default.sodexo == "1")
                    sodexo_c.Checked = true;
                if (Properties.Settings.Default.multinet == "1")
                    multinet_c.Checked = true;
                if (Properties.Settings.Default.edenred == "1")
                    edenred_c.Checked = true;
                if (Properties.Settings.Default.metropol == "1")
                    metropol_c.Checked = true;
            }
            catch
            {
                
            }
            
        }
    }
}
