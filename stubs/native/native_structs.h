// Stand-in code (not the vendor's): C layouts of the structs that src/ passes to the native
// libraries it imports (Workers/Tasks/Struct*.cs, the nested copies in
// TaskFrameSimilarityBasedCorrect.cs and StructCppImgInfo in LabelInfosCombination.cs).
// All fields are 4-byte ints/floats in declaration order, so the C# sequential layout matches.
#pragma once
#include <cstdint>

#define NATIVE_EXPORT extern "C" __attribute__((visibility("default")))

struct CppPoint { int32_t x, y; };
struct CppRoiRect { int32_t x, y, width, height; };
struct CppAxisPoint { CppPoint horizonPt1, horizonPt2, verticalPt1, verticalPt2; };
struct CppContourIouIosDistanceInfo {
    float iouRatio, ios1Ratio, ios2Ratio, shortestDistance;
    int32_t xDirectionDistance, yDirectionDistance;
};
struct CppDescription { int32_t shape, orientation, echo, boundary, margin, calcification; };
struct CppDescriptionLiver { int32_t liverShape, liverEcho, liverBoundary, liverEchotexture; };
struct CppDescriptionThyroid { int32_t ThyroidShape, ThyroidEchoPattern, ThyroidMargin, ThyroidEchogenicFoci; };
struct CppDescriptionCarotidPlaque {
    int32_t qlaqueLocation, qlaqueEchoPattern;
    float carotidRateOfStenosis;
    CppPoint carotidInnerDiameterStartPoint, carotidInnerDiameterEndPoint;
    CppPoint carotidIntimaMediaThicknessStartPoint, carotidIntimaMediaThicknessEndPoint;
};
struct CppImgInfo { int32_t width, height, channel; };

static_assert(sizeof(CppPoint) == 8, "CppPoint");
static_assert(sizeof(CppRoiRect) == 16, "CppRoiRect");
static_assert(sizeof(CppAxisPoint) == 32, "CppAxisPoint");
static_assert(sizeof(CppContourIouIosDistanceInfo) == 24, "CppContourIouIosDistanceInfo");
static_assert(sizeof(CppDescription) == 24, "CppDescription");
static_assert(sizeof(CppDescriptionLiver) == 16, "CppDescriptionLiver");
static_assert(sizeof(CppDescriptionThyroid) == 16, "CppDescriptionThyroid");
static_assert(sizeof(CppDescriptionCarotidPlaque) == 44, "CppDescriptionCarotidPlaque");
static_assert(sizeof(CppImgInfo) == 12, "CppImgInfo");
static_assert(sizeof(bool) == 1, "1-byte bool returns (MarshalAs I1)");
