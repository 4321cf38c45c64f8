/*
 * AutoCAD calls Initialize when the assembly loads, and it prints a load message on the active
 * document's command line; Terminate does nothing.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace SmartLib25
{
    public class suMain : IExtensionApplication
    {
        public void Initialize()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            ed.WriteMessage(" Loading SmartLib 2025 ");
        }

        public void Terminate()
        {
        }
    }
}
