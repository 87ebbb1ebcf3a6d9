/*
 * Turns a GMP DLL error code into a status shown on the shared form. The form is raised unless the
 * DLL reports success, and each status is appended to a log file. Callers must assign errCls
 * before calling.
 */
using System;
using System.Windows.Forms;

namespace JalroLor
{
    class ErrorClass
    {
        public static Form1 errCls = null;

        public static void DisplayErrorMessage(uint errorCode)
        {

            // 256-byte buffer that the DLL fills with the error text.
            byte[] errorMessage = new byte[256];
            //Hata Mesajını alıyorum
            GMPSmartDLL.GetErrorMessage(errorCode, errorMessage);

            System.String meskodu = GMP_Tools.SetEncoding(errorMessage);
            // Null characters are removed from this copy so it can match the success string
            // exactly; message is not stripped.
            meskodu = meskodu.Replace("\0", String.Empty);
            // Hata mesajı  çıkartıyorum
            System.String message = GMP_Tools.SetEncoding(errorMessage);
            // Known codes replace the DLL text with fixed messages, and code 0 maps to a ready
            // message.
            if (errorCode == 61468) message = "ÖKC Meşgul / Satış Ekranında Değil";
            if (errorCode == 61467) message = "ÖKC Bilgi Alınamadı";
            if (errorCode == 61472) message = "Eşleşme Gerekiyor";
            if (errorCode == 61443) message = "Haberleşme Zaman Aşımı";
            //Fiş Bulunamadı
            if (errorCode == 2358) message = "Fiş Bulunamadı. İşlemi Tekrarlayın.";
            //Başarısız
            if (errorCode == 2341) message = "Başarısız. İşlemi Tekrarlayın.";
            //Hatalı
            if (errorCode == 2317) message = "Hatalı. İşlemi Tekrarlayın.";
            if (errorCode == 32) message = "ÖKC de KAĞIT BİTTİ";
            if (errorCode == 0) message = "HAZIR";
            errCls.label1.Text = message;

            // Any text other than the exact success string brings the form forward and keeps it on
            // top; success minimizes it.
            if (meskodu != "TRAN_RESULT_OK [0]")
            {
                errCls.BringToFront();
                errCls.TopMost = true;
                errCls.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }
            else
            {
                errCls.TopMost = false;
                errCls.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            }

            // Opened in append mode, relative to the working directory, so entries build up across
            // runs.
            System.IO.StreamWriter file = new System.IO.StreamWriter("dlog.txt", true);
            // tarih ve zaman bilgisini çektim
            System.DateTime dtime = System.DateTime.Now;
            // tarih ve zaman bilgisini parçaları
            System.String tarih = dtime.ToString("yyyy-MM-dd HH:mm:ss");
            file.WriteLine("Status Update: " + tarih + " / " + GMP_Tools.SetEncoding(errorMessage));
            file.Close();


        }
    }
}
