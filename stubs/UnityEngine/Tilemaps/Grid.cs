/*
 * Stand-in for the Unity engine's GridLayout and Grid: rectangular cells of the grid's cellSize,
 * converted to and from the layout's own local and world space.
 */
namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public Vector3 cellSize => GetComponentInParent<Grid>()?.cellSize ?? new Vector3(1f, 1f, 0f);

        public Vector3 CellToLocal(Vector3Int cell) => Vector3.Scale(cell, cellSize);
        public Vector3Int LocalToCell(Vector3 local)
        {
            var s = cellSize;
            return new Vector3Int(Cell(local.x, s.x), Cell(local.y, s.y), Cell(local.z, s.z));
        }
        static int Cell(float v, float size) => size == 0f ? 0 : Mathf.FloorToInt(v / size);

        public Vector3 CellToWorld(Vector3Int cell) => transform.TransformPoint(CellToLocal(cell));
        public Vector3Int WorldToCell(Vector3 world) => LocalToCell(transform.InverseTransformPoint(world));
        public Vector3 GetCellCenterLocal(Vector3Int cell) => CellToLocal(cell) + cellSize * 0.5f;
        public Vector3 GetCellCenterWorld(Vector3Int cell) => transform.TransformPoint(GetCellCenterLocal(cell));
    }

    public class Grid : GridLayout
    {
        public new Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
    }
}
