/*
 * Caches a mesh's vertex and normal arrays so they can be edited in place, then written back to
 * the mesh by Update.
 */
using UnityEngine;

namespace Nordarex.SKYMASTER {
[ExecuteInEditMode]
[RequireComponent(typeof(WaterBaseSM))]
public class GerstnerDisplaceSM : Displace
{
	
}

public class MeshContainer
{
	public Mesh mesh;
	public Vector3[]	vertices;
	public Vector3[]	normals;
	
	public MeshContainer(Mesh m)
	{
		mesh = m;
		vertices = m.vertices;
		normals = m.normals;
	}
	
	public void Update()
	{
		mesh.vertices = vertices;
		mesh.normals = normals;
	}
}

}
