/*
 * Mutable value type grouping three double coordinates; assigning it copies all three fields.
 */
namespace SmartLib
{
    public struct PointZ
    {
        public double X;
        public double Y;
        public double Z;

        public PointZ(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }
    }
}
