using System;
using System.Collections.Generic;

namespace DataModifier.Forms
{
    /// <summary>
    /// The open windows, at most one per form type.
    /// </summary>
    public class FormList
    {
        private Dictionary<Type, AppBaseForm> forms = new Dictionary<Type, AppBaseForm>();

        public Dictionary<Type, AppBaseForm> Forms
        {
            get { return forms; }
        }

        public AppBaseForm FindForm(Type formType)
        {
            AppBaseForm form;
            forms.TryGetValue(formType, out form);
            return form;
        }

        public void AddForm(Type formType, AppBaseForm form)
        {
            forms.Add(formType, form);
        }

        /// <summary>
        /// Removes the entry only while it still holds this form.
        /// </summary>
        public void RemoveForm(Type formType, AppBaseForm form)
        {
            if (FindForm(formType) == form)
            {
                forms.Remove(formType);
            }
        }
    }
}
