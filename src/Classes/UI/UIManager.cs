using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Alreno.Classes.UI
{
    /// <summary>
    /// Register of the open forms, one per form type, and the form to go back to.
    /// </summary>
    public static class UIManager
    {
        #region Class Members

        private static List<Form> forms = new List<Form>();
        private static Form formBack;

        #endregion

        #region Properties

        /// <summary>
        /// The form that was visible when a form was last asked for; About and SetOptions go back
        /// to it.
        /// </summary>
        public static Form FormBack
        {
            get { return formBack; }
            set { formBack = value; }
        }

        #endregion

        /// <summary>
        /// Returns the registered form of the given form's type, or registers the given form and
        /// returns it.
        /// </summary>
        public static Form GetForm(Form form)
        {
            Form found = null;
            foreach (Form registered in forms)
            {
                if (registered.Visible && registered != form)
                {
                    formBack = registered;
                }
                if (registered.GetType() == form.GetType())
                {
                    found = registered;
                }
            }

            if (found == null)
            {
                forms.Add(form);
                found = form;
            }
            return found;
        }

        /// <summary>
        /// The registered form with the given Name, or null.
        /// </summary>
        public static Form GetForm(string name)
        {
            foreach (Form registered in forms)
            {
                if (registered.Name.Equals(name))
                {
                    return registered;
                }
            }
            return null;
        }

        public static void RemoveForm(Form form)
        {
            forms.Remove(form);
        }

        public static float CalcWidth(string text, Font font, Graphics graphics)
        {
            return graphics.MeasureString(text, font).Width;
        }

        /// <summary>
        /// Measures on a Graphics of the control's own, which is freed once measured.
        /// </summary>
        public static float CalcWidth(string text, Font font, Control control)
        {
            Graphics graphics = control.CreateGraphics();
            float width = CalcWidth(text, font, graphics);
            graphics.Dispose();
            return width;
        }

        public static float CalcHeight(string text, Font font, int width, Graphics graphics)
        {
            return graphics.MeasureString(text, font, width).Height;
        }
    }
}
