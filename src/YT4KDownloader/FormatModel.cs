/*
 * Holds one parsed format row plus the checkbox and row panel that the selection list builds for
 * it.
 */
using System;

namespace YT4KDownloader
{
    class FormatModel
    {
        public String formatCode;
        public String formatExt;
        public String formatResolution;
        public String formatNote;
        public String size;
        public Boolean isBest;

        public Object checkBoxRef;
        public Object CellStackPanelRef;
    }
}
