// Stand-in for UnityEngine.UI's GridLayoutGroup (Unity does not run here): settings only.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        private int m_ConstraintCount = 2;

        /// <summary>
        /// Setters only store values; Unity's mark the layout dirty so children get placed in
        /// cells.
        /// </summary>
        public Corner startCorner { get; set; } = Corner.UpperLeft;
        public Axis startAxis { get; set; } = Axis.Horizontal;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; } = Vector2.zero;
        public Constraint constraint { get; set; } = Constraint.Flexible;

        public int constraintCount
        {
            get { return m_ConstraintCount; }
            set { m_ConstraintCount = Mathf.Max(1, value); }
        }
    }
}
