// Stand-in of RhinoCommon's SubD.CreateFromMesh (Rhino3dm lacks it): the SubD is made by Rhino3dm's own native SubD code, whose binding is internal to Rhino3dm.
using System;
using System.Reflection;

namespace Rhino.Geometry
{
    public static class MeshAreaSubDMembers
    {
        extension(SubD)
        {
            /// <summary>The SubD whose control net is the mesh; null when the native code makes none.</summary>
            public static SubD CreateFromMesh(Mesh mesh)
            {
                if (mesh == null) return null;
                var constPointer = typeof(Rhino.Runtime.CommonObject).GetMethod("ConstPointer", BindingFlags.NonPublic | BindingFlags.Instance);
                var create = typeof(Mesh).Assembly.GetType("UnsafeNativeMethods").GetMethod("ON_SubD_CreateFromMesh", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                var ptr = (IntPtr)create.Invoke(null, new object[] { constPointer.Invoke(mesh, null), IntPtr.Zero });
                if (ptr == IntPtr.Zero) return null;
                var ctor = typeof(SubD).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(object) }, null);
                return (SubD)ctor.Invoke(new object[] { ptr, null });
            }
        }
    }
}
