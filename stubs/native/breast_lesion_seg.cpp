// Stand-in for the native library BreastLesionSeg (libBreastLesionSeg.so), which cannot be had.
// Exports ContourDetectBLS: a classical segmentation of a (hypoechoic) breast lesion inside the
// ROI - gray ROI, 3x3 box smoothing twice, Otsu threshold (dark side = lesion), 3x3 opening, the
// 8-connected component nearest the ROI centre, and its outer border by Moore-neighbour border
// following. Writes at most roi.width*roi.height points (full-frame coordinates) and returns the
// count; 0 = no contour.
#include "native_common.h"

#include <algorithm>
#include <cmath>

using namespace nat;

namespace {

std::vector<uint8_t> boxBlur(const std::vector<uint8_t>& g, long w, long h) {
    std::vector<uint8_t> o(g.size());
    for (long y = 0; y < h; ++y)
        for (long x = 0; x < w; ++x) {
            int s = 0, n = 0;
            for (long dy = -1; dy <= 1; ++dy)
                for (long dx = -1; dx <= 1; ++dx) {
                    long X = x + dx, Y = y + dy;
                    if (X >= 0 && Y >= 0 && X < w && Y < h) { s += g[(size_t)Y * w + X]; ++n; }
                }
            o[(size_t)y * w + x] = (uint8_t)((s + n / 2) / n);
        }
    return o;
}

// Otsu threshold; -1 when the histogram has a single level.
int otsu(const std::vector<uint8_t>& g) {
    double hist[256] = {0}, total = (double)g.size(), sumAll = 0;
    for (uint8_t v : g) hist[v]++;
    for (int i = 0; i < 256; ++i) sumAll += i * hist[i];
    double wB = 0, sumB = 0, best = 0;
    int thr = -1;
    for (int t = 0; t < 255; ++t) {
        wB += hist[t]; sumB += t * hist[t];
        double wF = total - wB;
        if (wB == 0 || wF == 0) continue;
        double mB = sumB / wB, mF = (sumAll - sumB) / wF, v = wB * wF * (mB - mF) * (mB - mF);
        if (v > best) { best = v; thr = t; }
    }
    return thr;
}

void morph3(Mask& M, bool erode) {
    std::vector<uint8_t> o(M.m.size());
    for (long y = 0; y < M.h; ++y)
        for (long x = 0; x < M.w; ++x) {
            bool v = erode;
            for (long dy = -1; dy <= 1; ++dy)
                for (long dx = -1; dx <= 1; ++dx) {
                    long X = std::min(std::max(x + dx, 0L), M.w - 1), Y = std::min(std::max(y + dy, 0L), M.h - 1);
                    bool p = M.m[(size_t)Y * M.w + X] != 0;
                    v = erode ? (v && p) : (v || p);
                }
            o[(size_t)y * M.w + x] = v;
        }
    M.m.swap(o);
}

// Outer border of the component `id` (8-connected), clockwise from its first pixel in raster order.
std::vector<CppPoint> traceBorder(const std::vector<int>& lab, long w, long h, int id, long ox, long oy) {
    static const int DX[8] = {1, 1, 0, -1, -1, -1, 0, 1}, DY[8] = {0, 1, 1, 1, 0, -1, -1, -1};
    auto fg = [&](long x, long y) { return x >= 0 && y >= 0 && x < w && y < h && lab[(size_t)y * w + x] == id; };
    long sx = -1, sy = -1;
    for (long i = 0; i < w * h && sx < 0; ++i)
        if (lab[i] == id) { sx = i % w; sy = i / w; }
    std::vector<CppPoint> out;
    if (sx < 0) return out;
    out.push_back({(int32_t)(sx + ox), (int32_t)(sy + oy)});
    long cx = sx, cy = sy, fx = -1, fy = -1;
    int back = 4;   // the west neighbour of the first pixel is background
    for (long iter = 0; iter < 4 * w * h + 8; ++iter) {
        int k = 1;
        for (; k <= 8; ++k)
            if (fg(cx + DX[(back + k) % 8], cy + DY[(back + k) % 8])) break;
        if (k > 8) break;   // isolated pixel
        int dir = (back + k) % 8;
        long nx = cx + DX[dir], ny = cy + DY[dir];
        if (cx == sx && cy == sy) {
            if (fx < 0) { fx = nx; fy = ny; }
            else if (nx == fx && ny == fy) break;   // back at the start, leaving the same way
        }
        // new backtrack: the last background neighbour scanned, seen from the new pixel
        long bx = cx + DX[(back + k - 1) % 8] - nx, by = cy + DY[(back + k - 1) % 8] - ny;
        for (int j = 0; j < 8; ++j)
            if (DX[j] == bx && DY[j] == by) back = j;
        cx = nx; cy = ny;
        if (!(cx == sx && cy == sy)) out.push_back({(int32_t)(cx + ox), (int32_t)(cy + oy)});
    }
    return out;
}

}  // namespace

NATIVE_EXPORT int32_t ContourDetectBLS(const uint8_t* img_data, int32_t channels, int32_t img_width, int32_t img_height,
                                       CppRoiRect roi_vec, CppPoint* contour_points) {
    if (!img_data || !contour_points || channels < 1 || img_width <= 0 || img_height <= 0 || roi_vec.width <= 0 || roi_vec.height <= 0)
        return 0;
    const long capacity = (long)roi_vec.width * roi_vec.height;
    Gray g = grayWindow(img_data, channels, img_width, img_height,
                        Box{roi_vec.x, roi_vec.y, (long)roi_vec.x + roi_vec.width - 1, (long)roi_vec.y + roi_vec.height - 1});
    if (g.w < 2 || g.h < 2) return 0;
    std::vector<uint8_t> s = boxBlur(boxBlur(g.g, g.w, g.h), g.w, g.h);
    int thr = otsu(s);
    if (thr < 0) return 0;
    Mask fgm(g.b);
    for (size_t i = 0; i < s.size(); ++i) fgm.m[i] = s[i] <= thr;
    morph3(fgm, true);
    morph3(fgm, false);
    std::vector<Comp> comps;
    std::vector<int> lab = label8(fgm, comps);
    const double cx = roi_vec.x + roi_vec.width / 2.0, cy = roi_vec.y + roi_vec.height / 2.0;
    const long minArea = std::max(4L, (long)(0.002 * g.w * g.h));
    std::vector<double> near(comps.size(), 1e300);
    for (long y = 0; y < g.h; ++y)
        for (long x = 0; x < g.w; ++x)
            if (int id = lab[(size_t)y * g.w + x])
                near[id - 1] = std::min(near[id - 1], std::hypot(x + g.b.x0 - cx, y + g.b.y0 - cy));
    int best = 0;
    for (size_t k = 0; k < comps.size(); ++k) {
        if (comps[k].area < minArea) continue;
        if (!best || near[k] < near[best - 1] - 1e-9 || (std::fabs(near[k] - near[best - 1]) <= 1e-9 && comps[k].area > comps[best - 1].area))
            best = (int)k + 1;
    }
    if (!best) return 0;
    std::vector<CppPoint> border = traceBorder(lab, g.w, g.h, best, g.b.x0, g.b.y0);
    long n = std::min<long>((long)border.size(), capacity);
    std::copy(border.begin(), border.begin() + n, contour_points);
    return (int32_t)n;
}
