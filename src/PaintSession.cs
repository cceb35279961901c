using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MeshPainter
{
    // The mesh being painted: read from the document when the session starts, written back after
    // each stroke.
    public class PaintSession
    {
        private readonly Guid _objectId;

        public PaintSession(RhinoDoc doc, ObjRef objRef)
        {
            Doc = doc;
            _objectId = objRef.ObjectId;
        }

        public RhinoDoc Doc { get; }

        public Mesh WorkingMesh { get; private set; }

        public void EnterPaintingMode()
        {
            RefreshFromDoc();
            // The mesh is left unselected so the selection highlight does not hide its colours.
            Doc.Objects.UnselectAll();
        }

        public void ExitPaintingMode()
        {
            WorkingMesh = null;
        }

        // Returns false when the document no longer holds the session's mesh.
        public bool RefreshFromDoc()
        {
            var obj = Doc.Objects.FindId(_objectId) as MeshObject;
            if (obj == null) return false;
            WorkingMesh = obj.MeshGeometry;
            return true;
        }

        public void ApplyStroke(Mesh mesh)
        {
            // A finished session has let its mesh go and writes nothing more.
            if (WorkingMesh == null) return;
            Doc.Objects.Replace(_objectId, mesh);
            WorkingMesh = mesh;
        }
    }
}
