// Stand-in code (not the vendor's): small geometry / image helpers shared by the stand-in
// libraries that replace the unavailable native libraries of AI.DiagSystem (polygon fill,
// contour splitting, distances, chords, gray conversion, distance transform, components and the
// carotid lumen measurement used by LesionDescription and PostProcessMeasurement).
// Internal only: nothing here is exported from the shared libraries.
#pragma once
#include "native_structs.h"
#include <cstddef>
#include <cstdint>
#include <vector>

namespace nat {

using Poly = std::vector<CppPoint>;
using Polys = std::vector<Poly>;

// Inclusive pixel box; empty when x1 < x0 or y1 < y0.
struct Box {
    long x0 = 0, y0 = 0, x1 = -1, y1 = -1;
    bool empty() const { return x1 < x0 || y1 < y0; }
};
Box bounds(const Polys& ps);
Box clipBox(Box b, long W, long H);      // to [0,W-1] x [0,H-1]
Box growBox(Box b, long d);
Box unite(const Box& a, const Box& b);

// Binary mask over a full-frame window; pixels outside the window read as 0. A window larger
// than 2^26 pixels leaves the mask empty (w = h = 0).
struct Mask {
    long x0 = 0, y0 = 0, w = 0, h = 0;
    std::vector<uint8_t> m;
    Mask() = default;
    explicit Mask(const Box& b);
    bool has(long X, long Y) const {
        X -= x0; Y -= y0;
        return X >= 0 && Y >= 0 && X < w && Y < h && m[(size_t)Y * w + X];
    }
    long count() const;
};
void fillPoly(Mask& M, const Poly& p);   // even-odd interior plus the boundary pixels, OR-ed in
void fillPolys(Mask& M, const Polys& ps);

// Contours concatenated without lengths -> separate closed contours (split only at a jump that
// follows a contour returning to its own start, so sparse polygons are never cut).
Polys splitContours(const CppPoint* pts, long n);
// Contours given with per-contour lengths; lengths are trusted but clamped to `total` points.
Polys byLengths(const CppPoint* pts, long total, long num, const int32_t* lens);

Poly convexHull(Poly p);
double polyArea(const Poly& p);          // shoelace, absolute
// Minimum Euclidean distance between the closed polygons of a and b (0 when edges cross);
// pa/pb receive the closest points. Returns a negative value when either side has no points.
double polysDistance(const Polys& a, const Polys& b, double pa[2], double pb[2]);
double pointSegDist(double px, double py, const CppPoint& a, const CppPoint& b);

// Longest chord parallel to the unit direction (ux,uy) whose end points lie on the contours
// (outermost intersections of each parallel line). Returns its length, end points in a/b.
double longestChordAlong(const Polys& ps, double ux, double uy, double a[2], double b[2]);

// 8-bit gray of an interleaved image (1..4 channels); symmetric in channels 0 and 2.
inline int grayAt(const uint8_t* img, int ch, long W, long X, long Y) {
    const uint8_t* p = img + ((size_t)Y * W + X) * ch;
    return ch >= 3 ? (p[0] + 2 * p[1] + p[2] + 2) >> 2 : p[0];
}
struct Gray {
    Box b;
    long w = 0, h = 0;
    std::vector<uint8_t> g;
    int at(long X, long Y) const { return g[(size_t)(Y - b.y0) * w + (X - b.x0)]; }
};
// Gray copy of box `b` clipped to the image; empty result for bad arguments.
Gray grayWindow(const uint8_t* img, int ch, long W, long H, Box b);

// Chamfer (1, sqrt2) distance of every window pixel to the nearest pixel whose mask value is
// `feature` (pixels outside the window count as feature when outsideIsFeature).
std::vector<float> distanceTo(const Mask& M, bool feature, bool outsideIsFeature);

struct Comp { long area = 0; Box box; double sx = 0, sy = 0; };
// 8-connected labels (0 = background, k = comps[k-1]).
std::vector<int> label8(const Mask& M, std::vector<Comp>& comps);

// Centroid and unit major-axis direction of the mask pixels (second moments).
bool principalAxis(const Mask& M, double c[2], double d[2]);

// Carotid lumen at the most narrowed cross-section: vessel region = vessel contours plus the
// plaques touching them; residual lumen = vessel region minus plaques. Lines run across the
// vessel's major axis; rate = 1 - lumen run / vessel run at the worst line.
struct VesselMeasure {
    bool ok = false;
    double rate = 0;
    CppPoint lumenA{}, lumenB{}, plaqueA{}, plaqueB{}, vesselA{}, vesselB{};
    double axisC[2] = {0, 0}, axisN[2] = {0, 1};   // vessel centroid and across-direction
};
VesselMeasure measureVessel(const Polys& vessel, const Polys& plaques, long W, long H);

inline CppPoint toPt(double x, double y) {
    return CppPoint{(int32_t)(x < 0 ? x - 0.5 : x + 0.5), (int32_t)(y < 0 ? y - 0.5 : y + 0.5)};
}

}  // namespace nat
