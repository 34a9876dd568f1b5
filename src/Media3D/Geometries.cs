using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Xceed.Utils.Wpf.Media3D
{
  public static class Geometries
  {
    /// <summary>
    /// A frozen unit square centered on the origin in the Z = 0 plane, facing +Z. Its texture runs
    /// from the top-left corner, so that a hosted visual shows upright.
    /// </summary>
    public static readonly MeshGeometry3D Plane = CreatePlane();

    private static MeshGeometry3D CreatePlane()
    {
      MeshGeometry3D plane = new MeshGeometry3D();
      plane.Positions = Point3DCollection.Parse( "-0.5,0.5,0 -0.5,-0.5,0 0.5,-0.5,0 0.5,0.5,0" );
      plane.TriangleIndices = Int32Collection.Parse( "0 1 2 0 2 3" );
      plane.TextureCoordinates = PointCollection.Parse( "0,0 0,1 1,1 1,0" );
      plane.Freeze();
      return plane;
    }
  }
}
