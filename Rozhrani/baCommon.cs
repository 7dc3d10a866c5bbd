/*
 * Shared exception types and a helper that reports exceptions in message boxes.
 */
using System;
using System.Windows.Forms;
using nmspASCII;

namespace Rozhrani
{
    public class ItemNotExistsException : System.Exception { }
    
    public class ExHandler
    {
        public static bool Handle(Exception e)
        {

            try
            {
                // Rethrowing dispatches on the exception's runtime type: an OdchylkaException
                // offers a retry and returns true on OK, and anything else is shown and returns
                // false.
                throw e;
            }
            catch (OdchylkaException ex)
            {
                if (MessageBox.Show("zkusit znovu ", "velka odchylka:" + ex.Message, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) return true;
               
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }
    }
}
