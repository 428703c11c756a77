// Stand-in for the native library SIFTMatch.dll (built as libSIFTMatch.dll.so so that .NET's
// probing of DllImport("SIFTMatch.dll") finds it on Linux), which cannot be had. Exports
// CalcuSimilarity: SIFT key points (OpenCV cv::SIFT) of both images in gray, 2-NN matching with
// Lowe's ratio test, similarity = distinct good matches / min(key points 1, key points 2) in
// [0,1] (higher = more alike). isLesion selects lesion-crop parameters (small crops upscaled,
// lower contrast threshold, looser ratio) vs organ-crop parameters. Returns false when an image
// is invalid or has no key points.
#include "native_common.h"

#include <opencv2/core.hpp>
#include <opencv2/features2d.hpp>
#include <opencv2/imgproc.hpp>

#include <algorithm>
#include <set>

namespace {

bool toGray(const uint8_t* data, const CppImgInfo& info, bool lesion, cv::Mat& out) {
    if (!data || info.width <= 0 || info.height <= 0 || info.channel < 1) return false;
    cv::Mat g(info.height, info.width, CV_8UC1);
    for (int y = 0; y < info.height; ++y)
        for (int x = 0; x < info.width; ++x) g.at<uint8_t>(y, x) = (uint8_t)nat::grayAt(data, info.channel, info.width, x, y);
    // working size: lesion crops are small -> at least 160 px on the short side; at most 640 px long side
    double s = 1.0, lo = std::min(info.width, info.height), hi = std::max(info.width, info.height);
    if (lesion && lo < 160) s = 160.0 / lo;
    if (hi * s > 640) s = 640.0 / hi;
    if (s != 1.0) cv::resize(g, g, cv::Size(), s, s, s > 1 ? cv::INTER_CUBIC : cv::INTER_AREA);
    out = g;
    return true;
}

}  // namespace

NATIVE_EXPORT bool CalcuSimilarity(const uint8_t* image1, const uint8_t* image2, int32_t isLesion, CppImgInfo imgInfo1,
                                   CppImgInfo imgInfo2, float* similarity) {
    if (!similarity) return false;
    *similarity = 0.f;
    const bool lesion = isLesion != 0;
    cv::Mat g1, g2;
    if (!toGray(image1, imgInfo1, lesion, g1) || !toGray(image2, imgInfo2, lesion, g2)) return false;
    try {
        cv::Ptr<cv::SIFT> sift = cv::SIFT::create(0, 3, lesion ? 0.02 : 0.04, 10, 1.6);
        std::vector<cv::KeyPoint> k1, k2;
        cv::Mat d1, d2;
        sift->detectAndCompute(g1, cv::noArray(), k1, d1);
        sift->detectAndCompute(g2, cv::noArray(), k2, d2);
        if (k1.empty() || k2.empty() || d1.empty() || d2.empty()) return false;
        const float ratio = lesion ? 0.8f : 0.75f;
        cv::BFMatcher matcher(cv::NORM_L2);
        std::vector<std::vector<cv::DMatch>> knn;
        matcher.knnMatch(d1, d2, knn, 2);
        std::set<int> good;   // distinct image-2 key points matched
        for (const auto& m : knn) {
            if (m.empty()) continue;
            if (m.size() == 1 || m[0].distance < ratio * m[1].distance) good.insert(m[0].trainIdx);
        }
        double s = (double)good.size() / (double)std::min(k1.size(), k2.size());
        *similarity = (float)std::min(1.0, std::max(0.0, s));
        return true;
    } catch (const cv::Exception&) {
        *similarity = 0.f;
        return false;
    }
}
