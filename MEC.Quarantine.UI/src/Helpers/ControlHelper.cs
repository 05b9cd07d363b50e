using System;
using System.Diagnostics;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using Telerik.Web.UI;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MEC.Quarantine.UI.Helpers
{
    /// <summary>
    /// Searches every level below the parent, not only its direct children.
    /// </summary>
    internal static class ControlHelper
    {
        /// <summary>
        /// Manually find a control
        /// </summary>
        /// <param name="parentControl">A control acting as a parent for the control to be found</param>
        /// <param name="controlID">The ID of the control to be found</param>
        /// <param name="loggingCategory">Tracing ID</param>
        /// <returns>Returns the manually found control</returns>
        public static Control FindControlManually(Control parentControl, string controlID, string loggingCategory)
        {
            ///Do not use WebHelper class in this class as it will cause a circular reference problem

            if (parentControl == null || String.IsNullOrWhiteSpace(controlID))
            {
                // A null parent or blank ID reads as "not found" rather than an error.
                return null;
            }
            
            Control result = null;
            try
            {
                //First search the children of the passed control parameter
                for (int i = 0; i < parentControl.Controls.Count; i++)
                {
                    Control childControl = parentControl.Controls[i];
                    // All direct children are checked before descending, so a shallow match wins
                    // over a deeper one inside an earlier sibling. The ID test is case-sensitive.
                    if (childControl.ID == controlID)
                    {
                        //Match was found
                        result = childControl;
                        break;
                    }
                }

                //If a match has not been found - search recursively through the rest of the controls
                if (result == null)
                {
                    //First iterate all child controls
                    for (int i = 0; i < parentControl.Controls.Count; i++)
                    {
                        Control childControl = parentControl.Controls[i];

                        //Call recursively
                        result = FindControlManually(childControl, controlID, loggingCategory);

                        //Check if a match has been found - break - match found
                        if (result != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced, not rethrown, so the caller sees them as "not found".
                Trace.WriteLine(string.Format("Error :: {0}", ex), loggingCategory);
            }
            return result;
        }
    }
}
