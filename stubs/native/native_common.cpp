// Stand-in code (not the vendor's): shared helpers of the stand-in libraries that replace the
// unavailable native libraries of AI.DiagSystem (MaskProcessUtilsCvCore, LesionAxis,
// LesionDescription, PostProcessMeasurement, BreastLesionSeg, SIFTMatch). Plain C++17, no state.
#include "native_common.h"

#include <algorithm>
#include <cmath>
#include <limits>

namespace nat {

Box bounds(const Polys& ps) {
    Box b;
    bool first = true;
    for (const Poly& p : ps)
        for (const CppPoint& q : p) {
            if (first) { b = Box{q.x, q.y, q.x, q.y}; first = false; continue; }
            b.x0 = std::min<long>(b.x0, q.x); b.y0 = std::min<long>(b.y0, q.y);
            b.x1 = std::max<long>(b.x1, q.x); b.y1 = std::max<long>(b.y1, q.y);
        }
    return b;
}
Box clipBox(Box b, long W, long H) {
    b.x0 = std::max(b.x0, 0L); b.y0 = std::max(b.y0, 0L);
    b.x1 = std::min(b.x1, W - 1); b.y1 = std::min(b.y1, H - 1);
    return b;
}
Box growBox(Box b, long d) { return b.empty() ? b : Box{b.x0 - d, b.y0 - d, b.x1 + d, b.y1 + d}; }
Box unite(const Box& a, const Box& b) {
    if (a.empty()) return b;
    if (b.empty()) return a;
    return Box{std::min(a.x0, b.x0), std::min(a.y0, b.y0), std::max(a.x1, b.x1), std::max(a.y1, b.y1)};
}

Mask::Mask(const Box& b) {
    // windows above 2^26 pixels (8192 x 8192) only come from absurd coordinates: stay empty
    if (b.empty() || b.x1 - b.x0 + 1 > (1L << 26) / (b.y1 - b.y0 + 1)) return;
    x0 = b.x0; y0 = b.y0; w = b.x1 - b.x0 + 1; h = b.y1 - b.y0 + 1;
    m.assign((size_t)w * h, 0);
}
long Mask::count() const { return (long)std::count_if(m.begin(), m.end(), [](uint8_t v) { return v != 0; }); }

// DDA line a->b, only the steps that fall inside the window (Liang-Barsky on the parameter).
static void drawLine(Mask& M, const CppPoint& a, const CppPoint& b) {
    double x0 = a.x, y0 = a.y, dx = (double)b.x - a.x, dy = (double)b.y - a.y, t0 = 0, t1 = 1;
    auto clip = [&](double p, double q) {
        if (p == 0) return q >= 0;
        double r = q / p;
        if (p < 0) { if (r > t1) return false; t0 = std::max(t0, r); }
        else { if (r < t0) return false; t1 = std::min(t1, r); }
        return true;
    };
    if (!(clip(-dx, x0 - (M.x0 - 1)) && clip(dx, (M.x0 + M.w) - x0) && clip(-dy, y0 - (M.y0 - 1)) &&
          clip(dy, (M.y0 + M.h) - y0)))
        return;
    double steps = std::max(std::fabs(dx), std::fabs(dy));
    long s0 = (long)std::floor(t0 * steps), s1 = (long)std::ceil(t1 * steps);
    for (long s = s0; s <= s1; ++s) {
        double t = steps > 0 ? s / steps : 0;
        long X = std::lround(x0 + dx * t), Y = std::lround(y0 + dy * t);
        X -= M.x0; Y -= M.y0;
        if (X >= 0 && Y >= 0 && X < M.w && Y < M.h) M.m[(size_t)Y * M.w + X] = 1;
    }
}

void fillPoly(Mask& M, const Poly& p) {
    const size_t n = p.size();
    if (!n || M.w <= 0 || M.h <= 0) return;
    if (n >= 3) {
        long ymin = p[0].y, ymax = p[0].y;
        for (const CppPoint& q : p) { ymin = std::min<long>(ymin, q.y); ymax = std::max<long>(ymax, q.y); }
        std::vector<double> xs;
        for (long Y = std::max(ymin, M.y0); Y <= std::min(ymax, M.y0 + M.h - 1); ++Y) {
            xs.clear();
            for (size_t i = 0; i < n; ++i) {
                const CppPoint &a = p[i], &b = p[(i + 1) % n];
                if (a.y == b.y || Y < std::min(a.y, b.y) || Y >= std::max(a.y, b.y)) continue;
                xs.push_back(a.x + (double)(Y - a.y) * ((double)b.x - a.x) / ((double)b.y - a.y));
            }
            std::sort(xs.begin(), xs.end());
            uint8_t* row = &M.m[(size_t)(Y - M.y0) * M.w];
            for (size_t k = 0; k + 1 < xs.size(); k += 2) {
                long xa = std::max((long)std::ceil(xs[k]), M.x0), xb = std::min((long)std::floor(xs[k + 1]), M.x0 + M.w - 1);
                for (long X = xa; X <= xb; ++X) row[X - M.x0] = 1;
            }
        }
    }
    for (size_t i = 0; i < n; ++i) drawLine(M, p[i], p[(i + 1) % n]);
}
void fillPolys(Mask& M, const Polys& ps) {
    for (const Poly& p : ps) fillPoly(M, p);
}

static double dist(const CppPoint& a, const CppPoint& b) { return std::hypot((double)a.x - b.x, (double)a.y - b.y); }

Polys splitContours(const CppPoint* pts, long n) {
    Polys out;
    if (n <= 0 || !pts) return out;
    std::vector<double> steps;
    for (long i = 0; i + 1 < n; ++i) steps.push_back(dist(pts[i], pts[i + 1]));
    double med = 1;
    if (!steps.empty()) {
        std::vector<double> s = steps;
        std::nth_element(s.begin(), s.begin() + s.size() / 2, s.end());
        med = std::max(1.0, s[s.size() / 2]);
    }
    long start = 0;
    for (long i = 0; i + 1 < n; ++i) {
        bool closed = i - start >= 2 && dist(pts[i], pts[start]) <= 2 * med;
        if (closed && steps[i] > std::max(3.0, 3 * med)) {
            out.emplace_back(pts + start, pts + i + 1);
            start = i + 1;
        }
    }
    out.emplace_back(pts + start, pts + n);
    return out;
}

Polys byLengths(const CppPoint* pts, long total, long num, const int32_t* lens) {
    Polys out;
    if (!pts || !lens || num <= 0) return out;
    long off = 0;
    for (long i = 0; i < num && off < total; ++i) {
        long len = std::min<long>(std::max<int32_t>(lens[i], 0), total - off);
        if (len > 0) out.emplace_back(pts + off, pts + off + len);
        off += len;
    }
    return out;
}

static int64_t cross(const CppPoint& o, const CppPoint& a, const CppPoint& b) {
    return ((int64_t)a.x - o.x) * ((int64_t)b.y - o.y) - ((int64_t)a.y - o.y) * ((int64_t)b.x - o.x);
}

Poly convexHull(Poly p) {
    std::sort(p.begin(), p.end(), [](const CppPoint& a, const CppPoint& b) { return a.x < b.x || (a.x == b.x && a.y < b.y); });
    p.erase(std::unique(p.begin(), p.end(), [](const CppPoint& a, const CppPoint& b) { return a.x == b.x && a.y == b.y; }), p.end());
    if (p.size() < 3) return p;
    Poly h(2 * p.size());
    size_t k = 0;
    for (size_t i = 0; i < p.size(); ++i) {
        while (k >= 2 && cross(h[k - 2], h[k - 1], p[i]) <= 0) --k;
        h[k++] = p[i];
    }
    for (size_t i = p.size() - 1, t = k + 1; i-- > 0;) {
        while (k >= t && cross(h[k - 2], h[k - 1], p[i]) <= 0) --k;
        h[k++] = p[i];
    }
    h.resize(k - 1);
    return h;
}

double polyArea(const Poly& p) {
    double s = 0;
    for (size_t i = 0; i < p.size(); ++i) {
        const CppPoint &a = p[i], &b = p[(i + 1) % p.size()];
        s += (double)a.x * b.y - (double)b.x * a.y;
    }
    return std::fabs(s) / 2;
}

static double pointSeg(double px, double py, const CppPoint& a, const CppPoint& b, double q[2]) {
    double dx = (double)b.x - a.x, dy = (double)b.y - a.y, L = dx * dx + dy * dy;
    double t = L > 0 ? ((px - a.x) * dx + (py - a.y) * dy) / L : 0;
    t = std::min(1.0, std::max(0.0, t));
    q[0] = a.x + t * dx; q[1] = a.y + t * dy;
    return std::hypot(px - q[0], py - q[1]);
}
double pointSegDist(double px, double py, const CppPoint& a, const CppPoint& b) {
    double q[2];
    return pointSeg(px, py, a, b, q);
}

static bool segsCross(const CppPoint& a, const CppPoint& b, const CppPoint& c, const CppPoint& d) {
    auto sgn = [](int64_t v) { return (v > 0) - (v < 0); };
    int d1 = sgn(cross(a, b, c)), d2 = sgn(cross(a, b, d)), d3 = sgn(cross(c, d, a)), d4 = sgn(cross(c, d, b));
    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
    auto on = [](const CppPoint& p, const CppPoint& q, const CppPoint& r) {   // r on segment pq (collinear)
        return std::min(p.x, q.x) <= r.x && r.x <= std::max(p.x, q.x) && std::min(p.y, q.y) <= r.y && r.y <= std::max(p.y, q.y);
    };
    return (d1 == 0 && on(a, b, c)) || (d2 == 0 && on(a, b, d)) || (d3 == 0 && on(c, d, a)) || (d4 == 0 && on(c, d, b));
}

double polysDistance(const Polys& A, const Polys& B, double pa[2], double pb[2]) {
    struct Seg { CppPoint a, b; double x0, y0, x1, y1; };
    auto edges = [](const Polys& ps) {
        std::vector<Seg> e;
        for (const Poly& p : ps)
            for (size_t i = 0; i < p.size(); ++i) {
                const CppPoint &a = p[i], &b = p[(i + 1) % p.size()];
                e.push_back({a, b, (double)std::min(a.x, b.x), (double)std::min(a.y, b.y), (double)std::max(a.x, b.x), (double)std::max(a.y, b.y)});
                if (p.size() == 2) break;
            }
        return e;
    };
    std::vector<Seg> ea = edges(A), eb = edges(B);
    if (ea.empty() || eb.empty()) return -1;
    double best = std::numeric_limits<double>::infinity(), q[2];
    for (const Seg& s : ea)
        for (const Seg& t : eb) {
            if (t.x0 > s.x1 + best || s.x0 > t.x1 + best || t.y0 > s.y1 + best || s.y0 > t.y1 + best) continue;
            if (segsCross(s.a, s.b, t.a, t.b)) {            // touching / crossing edges
                pa[0] = pb[0] = s.a.x; pa[1] = pb[1] = s.a.y;
                return 0;
            }
            const CppPoint* ends[4] = {&s.a, &s.b, &t.a, &t.b};
            for (int k = 0; k < 4; ++k) {
                const Seg& other = k < 2 ? t : s;
                double d = pointSeg(ends[k]->x, ends[k]->y, other.a, other.b, q);
                if (d < best) {
                    best = d;
                    double* own = k < 2 ? pa : pb;
                    double* oth = k < 2 ? pb : pa;
                    own[0] = ends[k]->x; own[1] = ends[k]->y; oth[0] = q[0]; oth[1] = q[1];
                }
            }
        }
    return best;
}

double longestChordAlong(const Polys& ps, double ux, double uy, double a[2], double b[2]) {
    const double nx = -uy, ny = ux;
    std::vector<double> ss;
    for (const Poly& p : ps)
        for (const CppPoint& q : p) ss.push_back(q.x * nx + q.y * ny);
    std::sort(ss.begin(), ss.end());
    double best = -1;
    double last = -std::numeric_limits<double>::infinity();
    for (double s : ss) {
        if (s - last < 0.25) continue;
        last = s;
        double lo = std::numeric_limits<double>::infinity(), hi = -lo, L[2] = {0, 0}, H[2] = {0, 0};
        auto take = [&](double x, double y) {
            double t = x * ux + y * uy;
            if (t < lo) { lo = t; L[0] = x; L[1] = y; }
            if (t > hi) { hi = t; H[0] = x; H[1] = y; }
        };
        for (const Poly& p : ps)
            for (size_t i = 0; i < p.size(); ++i) {
                const CppPoint &e0 = p[i], &e1 = p[(i + 1) % p.size()];
                double da = e0.x * nx + e0.y * ny - s, db = e1.x * nx + e1.y * ny - s;
                if ((da > 0 && db > 0) || (da < 0 && db < 0)) continue;
                if (da == db) { take(e0.x, e0.y); take(e1.x, e1.y); continue; }
                double t = da / (da - db);
                take(e0.x + t * ((double)e1.x - e0.x), e0.y + t * ((double)e1.y - e0.y));
            }
        if (hi >= lo && hi - lo > best) {
            best = hi - lo;
            a[0] = L[0]; a[1] = L[1]; b[0] = H[0]; b[1] = H[1];
        }
    }
    return best;
}

Gray grayWindow(const uint8_t* img, int ch, long W, long H, Box b) {
    Gray g;
    if (!img || ch < 1 || W <= 0 || H <= 0) return g;
    b = clipBox(b, W, H);
    if (b.empty()) return g;
    g.b = b; g.w = b.x1 - b.x0 + 1; g.h = b.y1 - b.y0 + 1;
    g.g.resize((size_t)g.w * g.h);
    for (long Y = b.y0; Y <= b.y1; ++Y)
        for (long X = b.x0; X <= b.x1; ++X) g.g[(size_t)(Y - b.y0) * g.w + (X - b.x0)] = (uint8_t)grayAt(img, ch, W, X, Y);
    return g;
}

std::vector<float> distanceTo(const Mask& M, bool feature, bool outsideIsFeature) {
    const long w = M.w, h = M.h;
    const float INF = 1e9f, D1 = 1.0f, D2 = 1.41421356f;
    std::vector<float> d((size_t)w * h);
    for (long y = 0; y < h; ++y)
        for (long x = 0; x < w; ++x) {
            float v = ((M.m[(size_t)y * w + x] != 0) == feature) ? 0 : INF;
            if (v > 0 && outsideIsFeature && (x == 0 || y == 0 || x == w - 1 || y == h - 1)) v = D1;
            d[(size_t)y * w + x] = v;
        }
    auto relax = [&](long x, long y, long nx, long ny, float c) {
        if (nx < 0 || ny < 0 || nx >= w || ny >= h) return;
        float& v = d[(size_t)y * w + x];
        v = std::min(v, d[(size_t)ny * w + nx] + c);
    };
    for (long y = 0; y < h; ++y)
        for (long x = 0; x < w; ++x) {
            relax(x, y, x - 1, y, D1); relax(x, y, x - 1, y - 1, D2); relax(x, y, x, y - 1, D1); relax(x, y, x + 1, y - 1, D2);
        }
    for (long y = h - 1; y >= 0; --y)
        for (long x = w - 1; x >= 0; --x) {
            relax(x, y, x + 1, y, D1); relax(x, y, x + 1, y + 1, D2); relax(x, y, x, y + 1, D1); relax(x, y, x - 1, y + 1, D2);
        }
    return d;
}

std::vector<int> label8(const Mask& M, std::vector<Comp>& comps) {
    comps.clear();
    std::vector<int> lab((size_t)M.w * M.h, 0);
    std::vector<long> stack;
    for (long i = 0; i < M.w * M.h; ++i) {
        if (!M.m[i] || lab[i]) continue;
        Comp c;
        c.box = Box{M.w, M.h, -1, -1};
        int id = (int)comps.size() + 1;
        lab[i] = id;
        stack.assign(1, i);
        while (!stack.empty()) {
            long k = stack.back(); stack.pop_back();
            long x = k % M.w, y = k / M.w;
            c.area++; c.sx += x + M.x0; c.sy += y + M.y0;
            c.box.x0 = std::min(c.box.x0, x); c.box.y0 = std::min(c.box.y0, y);
            c.box.x1 = std::max(c.box.x1, x); c.box.y1 = std::max(c.box.y1, y);
            for (long dy = -1; dy <= 1; ++dy)
                for (long dx = -1; dx <= 1; ++dx) {
                    long X = x + dx, Y = y + dy;
                    if (X < 0 || Y < 0 || X >= M.w || Y >= M.h) continue;
                    long j = Y * M.w + X;
                    if (M.m[j] && !lab[j]) { lab[j] = id; stack.push_back(j); }
                }
        }
        c.box = Box{c.box.x0 + M.x0, c.box.y0 + M.y0, c.box.x1 + M.x0, c.box.y1 + M.y0};
        comps.push_back(c);
    }
    return lab;
}

bool principalAxis(const Mask& M, double c[2], double d[2]) {
    double n = 0, sx = 0, sy = 0, sxx = 0, syy = 0, sxy = 0;
    for (long y = 0; y < M.h; ++y)
        for (long x = 0; x < M.w; ++x)
            if (M.m[(size_t)y * M.w + x]) { n++; sx += x; sy += y; sxx += (double)x * x; syy += (double)y * y; sxy += (double)x * y; }
    if (n == 0) return false;
    double mx = sx / n, my = sy / n, mu20 = sxx / n - mx * mx, mu02 = syy / n - my * my, mu11 = sxy / n - mx * my;
    double th = 0.5 * std::atan2(2 * mu11, mu20 - mu02);
    c[0] = mx + M.x0; c[1] = my + M.y0; d[0] = std::cos(th); d[1] = std::sin(th);
    return true;
}

VesselMeasure measureVessel(const Polys& vessel, const Polys& plaques, long W, long H) {
    VesselMeasure r;
    Box win = growBox(unite(bounds(vessel), bounds(plaques)), 2);
    if (W > 0 && H > 0) win = clipBox(win, W, H);
    if (win.empty() || bounds(vessel).empty()) return r;
    Mask vm(win), pm(win);
    fillPolys(vm, vessel);
    for (const Poly& p : plaques) {          // keep only plaques inside or touching the vessel
        Mask one(win);
        fillPoly(one, p);
        bool touch = false;
        for (long y = 0; y < one.h && !touch; ++y)
            for (long x = 0; x < one.w && !touch; ++x)
                if (one.m[(size_t)y * one.w + x])
                    for (long dy = -1; dy <= 1 && !touch; ++dy)
                        for (long dx = -1; dx <= 1 && !touch; ++dx) touch = vm.has(x + win.x0 + dx, y + win.y0 + dy);
        if (touch)
            for (size_t i = 0; i < one.m.size(); ++i) pm.m[i] |= one.m[i];
    }
    if (pm.count() == 0) return r;
    for (size_t i = 0; i < vm.m.size(); ++i) vm.m[i] |= pm.m[i];
    double c[2], d[2];
    if (!principalAxis(vm, c, d)) return r;
    const double n[2] = {-d[1], d[0]};
    r.axisC[0] = c[0]; r.axisC[1] = c[1]; r.axisN[0] = n[0]; r.axisN[1] = n[1];
    double smin = 1e300, smax = -1e300;
    for (long y = 0; y < pm.h; ++y)
        for (long x = 0; x < pm.w; ++x)
            if (pm.m[(size_t)y * pm.w + x]) {
                double s = (x + pm.x0 - c[0]) * d[0] + (y + pm.y0 - c[1]) * d[1];
                smin = std::min(smin, s); smax = std::max(smax, s);
            }
    const double T = (double)(win.x1 - win.x0 + win.y1 - win.y0 + 4), step = 0.5;
    const long nt = (long)(2 * T / step) + 1;
    std::vector<char> cls(nt);
    long bestP = -1;
    for (double s = std::floor(smin); s <= std::ceil(smax); s += 1) {
        double ox = c[0] + s * d[0], oy = c[1] + s * d[1];
        auto at = [&](long i, double* xy) { double t = -T + i * step; xy[0] = ox + t * n[0]; xy[1] = oy + t * n[1]; };
        for (long i = 0; i < nt; ++i) {
            double xy[2];
            at(i, xy);
            long X = std::lround(xy[0]), Y = std::lround(xy[1]);
            cls[i] = pm.has(X, Y) ? 'P' : vm.has(X, Y) ? 'V' : 'O';
        }
        // vessel runs (non-'O'); pick the one with most plaque samples that also has lumen
        for (long i = 0; i < nt;) {
            if (cls[i] == 'O') { ++i; continue; }
            long j = i, nP = 0, nV = 0;
            while (j < nt && cls[j] != 'O') { nP += cls[j] == 'P'; nV += cls[j] == 'V'; ++j; }
            if (nP > 0 && nV > 0) {
                long lb = 0, ll = 0, pb = 0, pl = 0;   // longest lumen / plaque sub-runs
                for (long k = i; k < j;) {
                    long e = k;
                    while (e < j && cls[e] == cls[k]) ++e;
                    if (cls[k] == 'V' && e - k > ll) { ll = e - k; lb = k; }
                    if (cls[k] == 'P' && e - k > pl) { pl = e - k; pb = k; }
                    k = e;
                }
                double rate = 1.0 - (double)ll / (double)(j - i);
                if (!r.ok || rate > r.rate + 1e-9 || (std::fabs(rate - r.rate) <= 1e-9 && nP > bestP)) {
                    double p0[2], p1[2];
                    r.ok = true; r.rate = rate; bestP = nP;
                    at(lb, p0); at(lb + ll - 1, p1); r.lumenA = toPt(p0[0], p0[1]); r.lumenB = toPt(p1[0], p1[1]);
                    at(pb, p0); at(pb + pl - 1, p1); r.plaqueA = toPt(p0[0], p0[1]); r.plaqueB = toPt(p1[0], p1[1]);
                    at(i, p0); at(j - 1, p1); r.vesselA = toPt(p0[0], p0[1]); r.vesselB = toPt(p1[0], p1[1]);
                }
            }
            i = j;
        }
    }
    return r;
}

}  // namespace nat
