// Stand-in for the native library MaskProcessUtilsCvCore (libMaskProcessUtilsCvCore.so), which
// cannot be had. Exports only PostProcessContourShortestDistanceAndIouIos: it rasterises contour
// group 1 (one union, or each contour alone) and the group-2 contour on a w x h canvas and reports
// IoU, intersection / smaller area (ios1), intersection / larger area (ios2), the shortest
// distance between the contours (0 when they overlap or touch) and the x/y offsets between the
// two closest points.
#include "native_common.h"

#include <algorithm>
#include <cfloat>
#include <climits>
#include <cmath>

using namespace nat;

static void measure(const Polys& g1, const Polys& g2, long W, long H, CppContourIouIosDistanceInfo& o) {
    o = CppContourIouIosDistanceInfo{0, 0, 0, FLT_MAX, INT_MAX, INT_MAX};
    if (bounds(g1).empty() || bounds(g2).empty()) return;   // an empty side: no overlap, no distance
    Box win = clipBox(unite(bounds(g1), bounds(g2)), W, H);
    long a1 = 0, a2 = 0, in = 0;
    if (!win.empty()) {
        Mask m1(win), m2(win);
        fillPolys(m1, g1);
        fillPolys(m2, g2);
        for (size_t i = 0; i < m1.m.size(); ++i) { a1 += m1.m[i]; a2 += m2.m[i]; in += m1.m[i] & m2.m[i]; }
    }
    long un = a1 + a2 - in, lo = std::min(a1, a2), hi = std::max(a1, a2);
    o.iouRatio = un > 0 ? (float)in / un : 0.f;
    o.ios1Ratio = lo > 0 ? (float)in / lo : 0.f;
    o.ios2Ratio = hi > 0 ? (float)in / hi : 0.f;
    if (in > 0) { o.shortestDistance = 0; o.xDirectionDistance = o.yDirectionDistance = 0; return; }
    double pa[2], pb[2], d = polysDistance(g1, g2, pa, pb);
    if (d < 0) return;
    o.shortestDistance = (float)d;
    o.xDirectionDistance = (int32_t)std::lround(pb[0] - pa[0]);
    o.yDirectionDistance = (int32_t)std::lround(pb[1] - pa[1]);
}

NATIVE_EXPORT bool PostProcessContourShortestDistanceAndIouIos(int32_t numContourSrc1, const CppPoint* contourPointsSrc1,
                                                               const int32_t* contourLen1, const CppPoint* contourPointsSrc2,
                                                               int32_t oneContourLen2, int32_t imgWidth, int32_t imgHeight,
                                                               int32_t contours1AsGroup, CppContourIouIosDistanceInfo* infos) {
    if (numContourSrc1 < 0 || oneContourLen2 < 0 || imgWidth <= 0 || imgHeight <= 0 || !infos) return false;
    if (numContourSrc1 > 0 && !contourLen1) return false;
    long total1 = 0;
    for (int32_t i = 0; i < numContourSrc1; ++i) {
        if (contourLen1[i] < 0) return false;
        total1 += contourLen1[i];
    }
    if ((total1 > 0 && !contourPointsSrc1) || (oneContourLen2 > 0 && !contourPointsSrc2)) return false;

    Polys g1 = byLengths(contourPointsSrc1, total1, numContourSrc1, contourLen1);
    Polys g2;
    if (oneContourLen2 > 0) g2.emplace_back(contourPointsSrc2, contourPointsSrc2 + oneContourLen2);
    if (contours1AsGroup) {
        measure(g1, g2, imgWidth, imgHeight, infos[0]);
    } else {
        long off = 0;
        for (int32_t i = 0; i < numContourSrc1; ++i) {
            Polys one;
            if (contourLen1[i] > 0) one.emplace_back(contourPointsSrc1 + off, contourPointsSrc1 + off + contourLen1[i]);
            off += contourLen1[i];
            measure(one, g2, imgWidth, imgHeight, infos[i]);
        }
    }
    return true;
}
