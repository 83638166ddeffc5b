/*
 * A plain mutable record of three unsigned handles, an integer and a float, with no methods of its
 * own.
 */
namespace ShamrockSaver
{
    sealed class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int  Verts;
        public float Norm;
    }
}
