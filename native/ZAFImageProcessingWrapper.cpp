// ZAFImageProcessingWrapper: the native pixel work behind Melbelor.ZAF.ImageProcessing, on OpenCV.
// Every buffer is a locked GDI+ bitmap: 1 byte gray or palette index, 3 bytes B,G,R or 4 bytes B,G,R,A a
// pixel, and rows of iBufferLength / height bytes.
#include <algorithm>
#include <vector>
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>

#define ZAF_EXPORT extern "C" __attribute__((visibility("default")))

// Circle detector settings for cv::HoughCircles
static const int    CD_BLUR_SIZE = 9;
static const double CD_BLUR_SIGMA = 2.0;
static const double CD_ACCUMULATOR_RESOLUTION = 1.0;
static const double CD_MIN_CENTER_DISTANCE = 20.0;
static const double CD_CANNY_THRESHOLD = 100.0;
static const double CD_ACCUMULATOR_THRESHOLD = 20.0;
static const int    CD_MIN_RADIUS = 8;
static const int    CD_MAX_RADIUS = 0;
// The C# side hands in arrays of 100 entries
static const int    CD_MAX_CIRCLES = 100;

// Circle detector state, set by CDInit
static int m_iVideoWidth = 0;
static int m_iVideoHeight = 0;


//______________________________________________________________________________________________________________
//
// P R I V A T E   M E T H O D S
//______________________________________________________________________________________________________________
static cv::Mat GrayImage(void* ptr, int iWidth, int iHeight, int iBytesPerPixel, int iBufferLength)
{
    // The row stride takes the padding at the end of each row into account
    cv::Mat image(iHeight, iWidth, CV_8UC(iBytesPerPixel), ptr, iBufferLength / iHeight);

    // Always a copy, so the caller may unlock its bitmap as soon as the call returns
    cv::Mat grayImage;
    if (iBytesPerPixel == 3)
    {
        cv::cvtColor(image, grayImage, cv::COLOR_BGR2GRAY);
    }
    else if (iBytesPerPixel == 4)
    {
        // Alpha is left out
        cv::cvtColor(image, grayImage, cv::COLOR_BGRA2GRAY);
    }
    else
    {
        cv::extractChannel(image, grayImage, 0);
    }

    return grayImage;
}


//______________________________________________________________________________________________________________
//
// P U B L I C   M E T H O D S
//______________________________________________________________________________________________________________
ZAF_EXPORT void CDInit(int iVideoWidth, int iVideoHeight)
{
    m_iVideoWidth = iVideoWidth;
    m_iVideoHeight = iVideoHeight;
}

ZAF_EXPORT int CDProcessImage(unsigned char* ptr, int iBytesPerPixel, int iBufferLength, int* iNrOfCircles, int* xCoordinates, int* yCoordinates, int* radii)
{
    cv::Mat grayImage = GrayImage(ptr, m_iVideoWidth, m_iVideoHeight, iBytesPerPixel, iBufferLength);
    cv::GaussianBlur(grayImage, grayImage, cv::Size(CD_BLUR_SIZE, CD_BLUR_SIZE), CD_BLUR_SIGMA);

    std::vector<cv::Vec3f> vecCircles;
    cv::HoughCircles(grayImage, vecCircles, cv::HOUGH_GRADIENT, CD_ACCUMULATOR_RESOLUTION, CD_MIN_CENTER_DISTANCE,
                     CD_CANNY_THRESHOLD, CD_ACCUMULATOR_THRESHOLD, CD_MIN_RADIUS, CD_MAX_RADIUS);

    // Only as many circles as the caller's arrays hold
    int iNrOfCirclesFound = std::min((int)vecCircles.size(), CD_MAX_CIRCLES);
    for (int i = 0; i < iNrOfCirclesFound; i++)
    {
        xCoordinates[i] = cvRound(vecCircles[i][0]);
        yCoordinates[i] = cvRound(vecCircles[i][1]);
        radii[i] = cvRound(vecCircles[i][2]);
    }

    *iNrOfCircles = iNrOfCirclesFound;

    return iNrOfCirclesFound;
}

ZAF_EXPORT int UtilsCountNonZero(int iWidth, int iHeight, unsigned char* ptr, int iBytesPerPixel, int iBufferLength)
{
    // Row padding is never part of the image, and the gray value leaves alpha out
    return cv::countNonZero(GrayImage(ptr, iWidth, iHeight, iBytesPerPixel, iBufferLength));
}
