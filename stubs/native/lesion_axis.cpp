// Stand-in for the native library LesionAxis (libLesionAxis.so), which cannot be had.
// MyLesionAxisProcess: the two caliper lines of a lesion contour - the longest chord (maximum
// Feret diameter) and the longest chord perpendicular to it, end points on the contour; the one
// whose direction is closer to the x axis is "horizontal". Pt1 is the end with the smaller x
// (horizontal) or smaller y (vertical). With fewer than two distinct points: the ROI mid-lines.
// LesionAxisCorrect: re-measures the current contour along the previous frame's axis directions
// (longest chord parallel to each previous axis, end points on the current contour) so calipers
// do not flicker; keeps an axis of `cur` when it cannot be re-measured. The image is not needed.
#include "native_common.h"

#include <algorithm>
#include <cmath>

using namespace nat;

static void orderEnds(CppPoint& a, CppPoint& b, bool horizontal) {
    bool swap = horizontal ? (b.x < a.x || (b.x == a.x && b.y < a.y)) : (b.y < a.y || (b.y == a.y && b.x < a.x));
    if (swap) std::swap(a, b);
}

static CppAxisPoint roiMidLines(const CppRoiRect& r) {
    int32_t cx = r.x + r.width / 2, cy = r.y + r.height / 2;
    CppAxisPoint a;
    a.horizonPt1 = {r.x, cy};
    a.horizonPt2 = {r.x + std::max(r.width - 1, 1), cy};
    a.verticalPt1 = {cx, r.y};
    a.verticalPt2 = {cx, r.y + std::max(r.height - 1, 1)};
    return a;
}

NATIVE_EXPORT void MyLesionAxisProcess(CppRoiRect lesionRect, int32_t contourLen, const CppPoint* contour_points,
                                       CppAxisPoint* axisPt) {
    if (!axisPt) return;
    Polys ps = splitContours(contour_points, contourLen);
    Poly all;
    for (const Poly& p : ps) all.insert(all.end(), p.begin(), p.end());
    Poly hull = convexHull(all);
    if (hull.size() < 2) { *axisPt = roiMidLines(lesionRect); return; }

    size_t ia = 0, ib = 1;
    double best = -1;
    for (size_t i = 0; i < hull.size(); ++i)
        for (size_t j = i + 1; j < hull.size(); ++j) {
            double d = std::hypot((double)hull[i].x - hull[j].x, (double)hull[i].y - hull[j].y);
            if (d > best) { best = d; ia = i; ib = j; }
        }
    CppPoint A = hull[ia], B = hull[ib];
    double ux = (B.x - A.x) / best, uy = (B.y - A.y) / best;
    double c[2], d[2];
    CppPoint C, D;
    if (longestChordAlong(ps, -uy, ux, c, d) >= 0) { C = toPt(c[0], c[1]); D = toPt(d[0], d[1]); }
    else C = D = toPt((A.x + B.x) / 2.0, (A.y + B.y) / 2.0);

    bool mainIsHorizontal = std::fabs(ux) >= std::fabs(uy);
    CppPoint h1 = mainIsHorizontal ? A : C, h2 = mainIsHorizontal ? B : D;
    CppPoint v1 = mainIsHorizontal ? C : A, v2 = mainIsHorizontal ? D : B;
    orderEnds(h1, h2, true);
    orderEnds(v1, v2, false);
    *axisPt = CppAxisPoint{h1, h2, v1, v2};
}

NATIVE_EXPORT void LesionAxisCorrect(const uint8_t* img_data, int32_t channels, int32_t imgW, int32_t imgH, CppRoiRect roiVec,
                                     int32_t lesionPtsNum, const CppPoint* lesionPts, CppAxisPoint preLesionAxisPt,
                                     CppAxisPoint currentLesionAxisPt, CppAxisPoint* currentLesionAxisPtCorrect) {
    (void)img_data; (void)channels; (void)imgW; (void)imgH; (void)roiVec;
    if (!currentLesionAxisPtCorrect) return;
    CppAxisPoint& out = *currentLesionAxisPtCorrect;
    out = currentLesionAxisPt;
    Polys ps = splitContours(lesionPts, lesionPtsNum);
    if (bounds(ps).empty()) return;
    auto remeasure = [&](CppPoint p1, CppPoint p2, CppPoint q1, CppPoint q2, bool horizontal, CppPoint& o1, CppPoint& o2) {
        double dx = (double)p2.x - p1.x, dy = (double)p2.y - p1.y;
        if (dx == 0 && dy == 0) { dx = (double)q2.x - q1.x; dy = (double)q2.y - q1.y; }
        double L = std::hypot(dx, dy), a[2], b[2];
        if (L == 0 || longestChordAlong(ps, dx / L, dy / L, a, b) < 1) return;
        o1 = toPt(a[0], a[1]); o2 = toPt(b[0], b[1]);
        orderEnds(o1, o2, horizontal);
    };
    const CppAxisPoint &pre = preLesionAxisPt, &cur = currentLesionAxisPt;
    remeasure(pre.horizonPt1, pre.horizonPt2, cur.horizonPt1, cur.horizonPt2, true, out.horizonPt1, out.horizonPt2);
    remeasure(pre.verticalPt1, pre.verticalPt2, cur.verticalPt1, cur.verticalPt2, false, out.verticalPt1, out.verticalPt2);
}
