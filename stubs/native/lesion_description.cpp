// Stand-in for the native library LesionDescription (libLesionDescription.so), which cannot be
// had. Exports the four entry points src/ calls: BreastDescriptionHaveModelProcess,
// LiverDescription, ThyroidDescriptionModelAfterProcess and CarotidPlaqueDescription. Each
// descriptor is computed from the gray image and the contours given:
//  - echo: mean gray inside the lesion vs. a ring around it (restricted to the organ for liver and
//    thyroid, to tissue outside the vessels for carotid plaques); anechoic when mostly very dark,
//    partly anechoic / heterogeneous when partly dark or high spread, else hypo/iso/hyper by ratio;
//  - shape: solidity (area / convex hull area) and the axis ratio of the second moments;
//  - orientation / taller-than-wide: vertical vs horizontal lesion size;
//  - boundary: depth of the deepest convexity defect; margin: contrast across the lesion edge;
//    thyroid margin also: extension outside the gland, protrusions removed by a morphological
//    opening (one = tail-like, several = irregular);
//  - calcification / echogenic foci: none, micro (all small) or macro (any >= 50 px) among the
//    calcification contours whose centre lies in the ROI;
//  - liver: "Overflow" when the lesion reaches outside the liver contour, coarse echotexture from
//    the gray-level roughness of the surrounding parenchyma;
//  - carotid: location from plaque pieces / vessel walls, inner diameter and plaque thickness
//    lines across the vessel at its most narrowed position (full-frame pixels).
// Integer codes are the ones the C# switches in TaskLesionDescription.cs read.
#include "native_common.h"

#include <algorithm>
#include <climits>
#include <cmath>

using namespace nat;

namespace {

struct Region {
    bool ok = false;
    long area = 0, bw = 0, bh = 0;
    double eqR = 0, meanIn = 0, sdIn = 0, darkFrac = 0, meanRing = 0, roughRing = 0, edgeContrast = 0;
    double solidity = 1, axisRatio = 1, defectDepth = 0, outsideFrac = 0;
    int protrusions = 0;
    Mask les;
};

enum class OrganRing { None, Inside, Outside };

// Gray statistics and shape measures of the lesion (union of `lesion` contours). When `organ` is
// given, the reference ring is kept inside (or outside) the organ if enough pixels remain.
Region analyse(const uint8_t* img, int ch, long W, long H, const Polys& lesion, const Polys* organ, OrganRing mode) {
    Region r;
    Box box = clipBox(bounds(lesion), W, H);
    if (!img || ch < 1 || W <= 0 || H <= 0 || box.empty()) return r;
    r.bw = box.x1 - box.x0 + 1; r.bh = box.y1 - box.y0 + 1;
    const double R = std::min(40.0, std::max(8.0, 0.4 * std::sqrt((double)r.bw * r.bh)));
    Box win = clipBox(growBox(box, (long)R + 2), W, H);
    r.les = Mask(win);
    fillPolys(r.les, lesion);
    const Mask& L = r.les;
    r.area = L.count();
    if (r.area == 0) return r;
    r.eqR = std::sqrt(r.area / 3.14159265358979);
    Gray g = grayWindow(img, ch, W, H, win);
    Mask org;
    if (organ) { org = Mask(win); fillPolys(org, *organ); }
    std::vector<float> dOut = distanceTo(L, true, false), dIn = distanceTo(L, false, true);

    double s = 0, s2 = 0, ib = 0, ob = 0, mx = 0, my = 0, mxx = 0, myy = 0, mxy = 0;
    long nib = 0, nob = 0, ringAll = 0, ringOrg = 0, outside = 0;
    for (long y = 0; y < L.h; ++y)
        for (long x = 0; x < L.w; ++x) {
            size_t i = (size_t)y * L.w + x;
            int v = g.g[i];
            if (L.m[i]) {
                s += v; s2 += (double)v * v;
                mx += x; my += y; mxx += (double)x * x; myy += (double)y * y; mxy += (double)x * y;
                if (dIn[i] <= 3) { ib += v; ++nib; }
                if (organ && !org.m[i]) ++outside;
            } else {
                if (dOut[i] <= 3) { ob += v; ++nob; }
                if (dOut[i] <= R) {
                    ++ringAll;
                    if (organ && (org.m[i] != 0) == (mode == OrganRing::Inside)) ++ringOrg;
                }
            }
        }
    const double n = (double)r.area;
    r.meanIn = s / n;
    r.sdIn = std::sqrt(std::max(0.0, s2 / n - r.meanIn * r.meanIn));
    r.outsideFrac = organ ? outside / n : 0;
    r.edgeContrast = (nib && nob) ? std::fabs(ib / nib - ob / nob) : 0;
    {   // axis ratio of the second moments
        double ax = mx / n, ay = my / n, a = mxx / n - ax * ax, c = myy / n - ay * ay, b = mxy / n - ax * ay;
        double t = std::sqrt((a - c) * (a - c) / 4 + b * b), l1 = (a + c) / 2 + t, l2 = (a + c) / 2 - t;
        r.axisRatio = l1 > 0 ? std::sqrt(std::max(0.0, l2) / l1) : 1;
    }
    // reference ring: inside / outside the organ when at least 30 such pixels exist
    const bool useOrg = organ && mode != OrganRing::None && ringOrg >= 30;
    auto inRing = [&](size_t i) {
        return !L.m[i] && dOut[i] <= R && (!useOrg || (org.m[i] != 0) == (mode == OrganRing::Inside));
    };
    double rs = 0, rough = 0;
    long rn = 0, rpairs = 0;
    for (long y = 0; y < L.h; ++y)
        for (long x = 0; x < L.w; ++x) {
            size_t i = (size_t)y * L.w + x;
            if (!inRing(i)) continue;
            rs += g.g[i]; ++rn;
            if (x + 1 < L.w && inRing(i + 1)) { rough += std::abs(g.g[i + 1] - g.g[i]); ++rpairs; }
        }
    r.meanRing = rn ? rs / rn : r.meanIn;   // no surroundings (lesion fills the frame): ratio 1
    r.roughRing = (rpairs && r.meanRing > 0) ? rough / rpairs / r.meanRing : 0;
    const double darkThr = std::min(50.0, std::max(15.0, 0.25 * r.meanRing));
    long dark = 0;
    for (size_t i = 0; i < L.m.size(); ++i) dark += L.m[i] && g.g[i] < darkThr;
    r.darkFrac = dark / n;

    // solidity and convexity-defect depth against the convex hull of all contour points
    Poly all;
    for (const Poly& p : lesion) all.insert(all.end(), p.begin(), p.end());
    Poly hull = convexHull(all);
    if (hull.size() >= 3) {
        Mask hm(win);
        fillPoly(hm, hull);
        r.solidity = std::min(1.0, n / std::max(1L, hm.count()));
        for (const CppPoint& q : all) {
            double d = 1e300;
            for (size_t k = 0; k < hull.size(); ++k) d = std::min(d, pointSegDist(q.x, q.y, hull[k], hull[(k + 1) % hull.size()]));
            r.defectDepth = std::max(r.defectDepth, d);
        }
    }
    // protrusions: parts removed by an opening with a disc of radius 0.25 * equivalent radius
    const double rad = std::max(2.0, 0.25 * r.eqR);
    Mask er(win);
    for (size_t i = 0; i < L.m.size(); ++i) er.m[i] = L.m[i] && dIn[i] > rad;
    if (er.count() > 0) {
        std::vector<float> dEr = distanceTo(er, true, false);
        Mask removed(win);
        for (size_t i = 0; i < L.m.size(); ++i) removed.m[i] = L.m[i] && dEr[i] > rad + 0.5;
        std::vector<Comp> comps;
        label8(removed, comps);
        for (const Comp& c : comps) r.protrusions += c.area >= std::max(4.0, 0.03 * n);
    }
    r.ok = true;
    return r;
}

bool angular(const Region& r) { return r.defectDepth >= std::max(3.0, 0.2 * r.eqR); }
bool blurred(const Region& r) { return r.edgeContrast < 12 || r.edgeContrast < 0.5 * std::fabs(r.meanIn - r.meanRing); }
double echoRatio(const Region& r) { return r.meanIn / std::max(1.0, r.meanRing); }

// Breast / liver echo codes: 1 Anechoic, 2 AnechoicPartial, 3 Heterogeneous, 4 Homogeneous
// (iso/hyper), 5 HomogeneousMarkedHypoecho, 6 HomogeneousMildlyHypoecho.
int echoBreastLiver(const Region& r) {
    if (r.darkFrac >= 0.8) return 1;
    if (r.darkFrac >= 0.25) return 2;
    if (r.sdIn > 40) return 3;
    double q = echoRatio(r);
    return q < 0.5 ? 5 : q < 0.85 ? 6 : 4;
}

// 0 none, 1 micro only, 2 macro present (calcifications centred inside the ROI).
int calcClass(int32_t num, const int32_t* lens, const CppPoint* pts, const CppRoiRect& roi) {
    if (num <= 0 || !lens || !pts) return 0;
    int cls = 0;
    for (const Poly& c : byLengths(pts, LONG_MAX, num, lens)) {
        double cx = 0, cy = 0;
        for (const CppPoint& q : c) { cx += q.x; cy += q.y; }
        cx /= c.size(); cy /= c.size();
        if (cx < roi.x || cy < roi.y || cx > (double)roi.x + roi.width || cy > (double)roi.y + roi.height) continue;
        Mask m(bounds(Polys{c}));
        fillPoly(m, c);
        cls = std::max(cls, m.count() >= 50 ? 2 : 1);
    }
    return cls;
}

}  // namespace

NATIVE_EXPORT void BreastDescriptionHaveModelProcess(const uint8_t* img_data, int32_t channels, int32_t img_w, int32_t img_h,
                                                     CppRoiRect roi_vec, int32_t num_pts, const CppPoint* contour_points,
                                                     int32_t contourNum, const int32_t* contourLen, const CppPoint* calcificationPts,
                                                     CppAxisPoint lesionSize, CppDescription* lesionDescr) {
    if (!lesionDescr) return;
    Polys lesion = splitContours(contour_points, num_pts);
    Region r = analyse(img_data, channels, img_w, img_h, lesion, nullptr, OrganRing::None);
    CppDescription& d = *lesionDescr;
    d.shape = !r.ok ? 1 : r.solidity < 0.9 ? 3 : r.axisRatio >= 0.85 ? 2 : 1;   // 1 Oval, 2 Round, 3 Irregular
    double H = std::hypot((double)lesionSize.horizonPt2.x - lesionSize.horizonPt1.x, (double)lesionSize.horizonPt2.y - lesionSize.horizonPt1.y);
    double V = std::hypot((double)lesionSize.verticalPt2.x - lesionSize.verticalPt1.x, (double)lesionSize.verticalPt2.y - lesionSize.verticalPt1.y);
    if (H <= 0 || V <= 0) { H = (double)r.bw; V = (double)r.bh; }
    d.orientation = V > H ? 2 : 1;                                  // 1 AntiParallel (parallel), 2 NotAntiParallel
    d.echo = r.ok ? echoBreastLiver(r) : 4;
    d.boundary = r.ok && angular(r) ? 2 : 1;                        // 1 Clear, 2 Angle
    d.margin = r.ok && blurred(r) ? 2 : 1;                          // 1 Smooth, 2 Blur
    int c = calcClass(contourNum, contourLen, calcificationPts, roi_vec);
    d.calcification = c == 0 ? 1 : c == 1 ? 2 : 3;                  // 1 Absent, 2 Micro, 3 Macro
}

NATIVE_EXPORT void LiverDescription(const uint8_t* img_data, int32_t channels, int32_t imgW, int32_t imgH, CppRoiRect roiVec,
                                    int32_t ptsNum1, const CppPoint* liverPts, int32_t ptsNum2, const CppPoint* lesionPts,
                                    CppDescriptionLiver* lesionDescr) {
    (void)roiVec;
    if (!lesionDescr) return;
    Polys liver = splitContours(liverPts, ptsNum1), lesion = splitContours(lesionPts, ptsNum2);
    const bool hasLiver = !bounds(liver).empty();
    Region r = analyse(img_data, channels, imgW, imgH, lesion, hasLiver ? &liver : nullptr, OrganRing::Inside);
    CppDescriptionLiver& d = *lesionDescr;
    d.liverShape = r.ok && hasLiver && r.outsideFrac > 0.05 ? 2 : 1;   // 1 RegularSurface, 2 Overflow
    d.liverEcho = r.ok ? echoBreastLiver(r) : 4;
    d.liverBoundary = r.ok && angular(r) ? 2 : 1;                        // 1 Clear, 2 Angle
    d.liverEchotexture = r.ok && r.roughRing > 0.3 ? 2 : 1;              // 1 Clean, 2 Coarse
}

NATIVE_EXPORT void ThyroidDescriptionModelAfterProcess(const uint8_t* imgData, int32_t channels, int32_t imgW, int32_t imgH,
                                                       int32_t ptsThyroidNum, const CppPoint* thyroidPts, int32_t ptsLesionNum,
                                                       const CppPoint* lesionPts, int32_t contourNum, const int32_t* contourLen,
                                                       const CppPoint* calcificationPts, CppRoiRect roiVecModel,
                                                       CppDescriptionThyroid* lesionDescr) {
    if (!lesionDescr) return;
    Polys gland = splitContours(thyroidPts, ptsThyroidNum), lesion = splitContours(lesionPts, ptsLesionNum);
    const bool hasGland = !bounds(gland).empty();
    Region r = analyse(imgData, channels, imgW, imgH, lesion, hasGland ? &gland : nullptr, OrganRing::Inside);
    CppDescriptionThyroid& d = *lesionDescr;
    d.ThyroidShape = r.ok && r.bh > r.bw ? 1 : 0;   // 0 ParallelOfBodyAxis, 1 NotParallel (taller-than-wide)
    if (!r.ok) d.ThyroidEchoPattern = 2;
    else if (r.darkFrac >= 0.8) d.ThyroidEchoPattern = 0;                       // Anechoic
    else if (r.darkFrac >= 0.25 || r.sdIn > 40) d.ThyroidEchoPattern = 4;       // Heterogeneous
    else {
        double q = echoRatio(r);
        d.ThyroidEchoPattern = q > 1.15 ? 1 : q >= 0.85 ? 2 : 3;                // hyper / iso / hypo
    }
    if (!r.ok) d.ThyroidMargin = 0;
    else if (hasGland && r.outsideFrac > 0.1) d.ThyroidMargin = 3;              // extrathyroidal extension
    else if (r.protrusions == 1 && r.solidity >= 0.8) d.ThyroidMargin = 4;      // tail-like projection
    else if (r.protrusions >= 2 || r.solidity < 0.9 || angular(r)) d.ThyroidMargin = 2;   // irregular angulation
    else if (blurred(r)) d.ThyroidMargin = 1;                                   // ill-defined
    else d.ThyroidMargin = 0;                                                   // smooth
    int c = calcClass(contourNum, contourLen, calcificationPts, roiVecModel);
    d.ThyroidEchogenicFoci = c == 0 ? 0 : c == 1 ? 2 : 1;   // 0 None, 1 Macro, 2 punctate/micro
}

NATIVE_EXPORT void CarotidPlaqueDescription(const uint8_t* img_data, int32_t channels, int32_t imgW, int32_t imgH, CppRoiRect roiVec,
                                            int32_t organNum, const int32_t* orgenLen, int32_t ptsNum1, const CppPoint* carotidPts,
                                            int32_t ptsNum2, const CppPoint* lesionPts, CppDescriptionCarotidPlaque* lesionDescr) {
    if (!lesionDescr) return;
    CppDescriptionCarotidPlaque& d = *lesionDescr;
    Polys plaque = splitContours(lesionPts, ptsNum2);
    Polys vessels = byLengths(carotidPts, ptsNum1, organNum, orgenLen);
    Box pb = bounds(plaque);
    if (pb.empty()) pb = Box{roiVec.x, roiVec.y, (long)roiVec.x + std::max(roiVec.width - 1, 0), (long)roiVec.y + std::max(roiVec.height - 1, 0)};
    const CppPoint mid{(int32_t)((pb.x0 + pb.x1) / 2), (int32_t)((pb.y0 + pb.y1) / 2)};

    // vessel holding the plaque: most plaque pixels inside, else the nearest contour
    int best = -1;
    long bestIn = 0;
    double bestDist = 1e300;
    Mask pm(pb);
    fillPolys(pm, plaque);
    for (size_t v = 0; v < vessels.size(); ++v) {
        Mask vm(pb);
        fillPoly(vm, vessels[v]);
        long in = 0;
        for (size_t i = 0; i < pm.m.size(); ++i) in += pm.m[i] & vm.m[i];
        double pa[2], pq[2], dist = in ? 0 : polysDistance(Polys{vessels[v]}, plaque, pa, pq);
        if (in > bestIn || (bestIn == 0 && in == 0 && dist >= 0 && dist < bestDist)) { best = (int)v; bestIn = in; bestDist = dist; }
    }
    VesselMeasure m;
    if (best >= 0) m = measureVessel(Polys{vessels[best]}, plaque, imgW, imgH);
    if (!m.ok && roiVec.width > 0 && roiVec.height > 0) {   // no usable vessel: measure across the ROI
        int32_t x1 = roiVec.x + roiVec.width - 1, y1 = roiVec.y + roiVec.height - 1;
        m = measureVessel(Polys{Poly{{roiVec.x, roiVec.y}, {x1, roiVec.y}, {x1, y1}, {roiVec.x, y1}}}, plaque, imgW, imgH);
    }
    if (m.ok) {
        d.carotidRateOfStenosis = (float)m.rate;
        d.carotidInnerDiameterStartPoint = m.lumenA; d.carotidInnerDiameterEndPoint = m.lumenB;
        d.carotidIntimaMediaThicknessStartPoint = m.plaqueA; d.carotidIntimaMediaThicknessEndPoint = m.plaqueB;
    } else {
        CppPoint top{mid.x, (int32_t)pb.y0}, bottom{mid.x, (int32_t)pb.y1};
        d.carotidRateOfStenosis = 0;
        d.carotidInnerDiameterStartPoint = top; d.carotidInnerDiameterEndPoint = bottom;
        d.carotidIntimaMediaThicknessStartPoint = top; d.carotidIntimaMediaThicknessEndPoint = bottom;
    }

    // location: 3 Multiple (>= 3 plaque pieces), 2 Double (pieces on both vessel walls), 1 Single
    int pieces = 0, sides = 0;
    for (const Poly& p : plaque) {
        Mask one(bounds(Polys{p}));
        fillPoly(one, p);
        if (one.count() < 10) continue;
        ++pieces;
        double cx = 0, cy = 0;
        for (const CppPoint& q : p) { cx += q.x; cy += q.y; }
        cx /= p.size(); cy /= p.size();
        double side = (cx - m.axisC[0]) * m.axisN[0] + (cy - m.axisC[1]) * m.axisN[1];
        sides |= side < 0 ? 1 : 2;
    }
    d.qlaqueLocation = pieces >= 3 ? 3 : (m.ok && sides == 3) ? 2 : 1;

    // echo: plaque vs tissue outside the vessels -> 1 Iso, 2 Hypo, 3 Strong
    Region r = analyse(img_data, channels, imgW, imgH, plaque, vessels.empty() ? nullptr : &vessels, OrganRing::Outside);
    double q = r.ok ? echoRatio(r) : 1;
    d.qlaqueEchoPattern = q > 1.3 ? 3 : q < 0.75 ? 2 : 1;
}
