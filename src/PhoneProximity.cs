/*
 * Reports whether two points lie within radius; non-finite values or a radius of zero or less give
 * false.
 */
namespace BravoLia.Telephone;

public static class PhoneProximity
{
    public static bool Within(
        float ax, float ay, float az,
        float bx, float by, float bz,
        float radius)
    {
        if (!float.IsFinite(ax) || !float.IsFinite(ay) || !float.IsFinite(az)
            || !float.IsFinite(bx) || !float.IsFinite(by) || !float.IsFinite(bz)
            || !float.IsFinite(radius) || radius <= 0) return false;

        // Squared distances in double avoid a square root. For (0,0,0) to (3,4,0) with radius 5,
        // 25 <= 25 gives true.
        double dx = (double)ax - bx;
        double dy = (double)ay - by;
        double dz = (double)az - bz;
        return dx * dx + dy * dy + dz * dz <= (double)radius * radius;
    }
}
