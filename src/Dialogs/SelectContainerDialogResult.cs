/*
 * A dialog result plus the locations the user checked in the container picker.
 */
using ADPermissionsReporter.Models;
using System.Collections.Generic;

namespace ADPermissionsReporter.Dialogs
{
    public class SelectContainerDialogResult : DialogResultBase
    {
        public List<LocationItem> Paths { get; set; }
    }
}
