/*
 * Loads a bitmap by name from the embedded "GmpSampleSim.Resource1" resources into a given
 * PictureBox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalroLor
{
    class DisplayClass
    {
        public static Form1 dispCls = null;

        public void useImagesFromResources(PictureBox m_pbControl, String Resourcename)
        {

            var resourceManager = new System.Resources.ResourceManager("GmpSampleSim.Resource1", System.Reflection.Assembly.GetExecutingAssembly());
            // The named resource must be a Bitmap for this cast to succeed.
            m_pbControl.Image = (Bitmap)resourceManager.GetObject(Resourcename);
            resourceManager.ReleaseAllResources();

        }
    }
}
