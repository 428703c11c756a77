// Stand-in for the native library PostProcessMeasurement (libPostProcessMeasurement.so), which
// cannot be had. Exports PostProcessCalNarrowRate: the objects come as each vessel (labelID 8)
// followed by its plaques (labelID 1), one contour each. For every vessel the residual lumen
// (vessel region minus plaque regions) is measured across the vessel; at the most narrowed
// position rate = 1 - residual diameter / vessel diameter (a fraction 0..1). The worst vessel
// gives *narrowRate and measurePts[0], [1] = end points of its residual inner-diameter line.
#include "native_common.h"

using namespace nat;

NATIVE_EXPORT bool PostProcessCalNarrowRate(int32_t oriWidth, int32_t oriHeight, int32_t objNum, const int32_t* labelID,
                                            const int32_t* singleContourLenList, const CppPoint* allContourPoints,
                                            CppPoint* narrowRateMeasurementPoint, float* narrowRate) {
    if (objNum <= 0 || !labelID || !singleContourLenList || !allContourPoints || !narrowRateMeasurementPoint || !narrowRate)
        return false;
    struct Group { Poly vessel; Polys plaques; };
    std::vector<Group> groups;
    long off = 0;
    for (int32_t k = 0; k < objNum; ++k) {
        long len = singleContourLenList[k];
        if (len < 0) return false;
        Poly c(allContourPoints + off, allContourPoints + off + len);
        off += len;
        if (labelID[k] == 8) groups.push_back(Group{c, {}});
        else if (labelID[k] == 1 && !groups.empty() && !c.empty()) groups.back().plaques.push_back(c);
    }
    VesselMeasure worst;
    for (const Group& g : groups) {
        if (g.vessel.empty() || g.plaques.empty()) continue;
        VesselMeasure m = measureVessel(Polys{g.vessel}, g.plaques, oriWidth, oriHeight);
        if (m.ok && (!worst.ok || m.rate > worst.rate)) worst = m;
    }
    if (!worst.ok) return false;
    *narrowRate = (float)worst.rate;
    narrowRateMeasurementPoint[0] = worst.lumenA;
    narrowRateMeasurementPoint[1] = worst.lumenB;
    return true;
}
