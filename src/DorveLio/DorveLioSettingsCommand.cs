/*
 * Opens the DorveLio settings panel, found by the GUID of its class, when it is not already
 * visible and returns Success; otherwise prints a note to the command line and returns Nothing.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.DocObjects.Tables;
using EltaLor;
using Rhino.PlugIns;

namespace DorveLio
{
    public class DorveLioSettingsCommand : Command
    {
        public override string EnglishName => "DorveLioSettings";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var panelId = typeof(DorveLioSettingsPanel).GUID;
            if (!Panels.IsPanelVisible(panelId))
            {
                Panels.OpenPanel(panelId);
                return Result.Success;
            }
            RhinoApp.WriteLine("DorveLio Settings panel is already open.");
            return Result.Nothing;
        }
    }
}
