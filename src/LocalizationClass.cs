/*
 * Holds a static form reference; SetDefault has an empty body.
 */
using System.Windows.Forms;
namespace JalroLor
{
    class LocalizationClass
    {
        public static Form1 gmpUI = null;

        public void SetDefault()
        {


        }
    }
}
