// ZAFImageProcessingWrapper: the native pixel work behind Melbelor.ZAF.ImageProcessing, on OpenCV.
// Every buffer is a locked GDI+ bitmap: 1 byte gray or palette index, 3 bytes B,G,R or 4 bytes B,G,R,A a
// pixel, and rows of iBufferLength / height bytes.
#include <algorithm>
#include <vector>
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>

#define ZAF_EXPORT extern "C" __attribute__((visibility("default")))

/// Four 32-bit ints, as NZCIPActivityRecognitionProcessor.RECT; right and bottom are exclusive.
struct RECT
{
    int left;
    int top;
    int right;
    int bottom;
};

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

// A pixel is active when its gray value differs from the previous frame's by more than this
static const int    ARP_ACTIVITY_THRESHOLD = 25;

// Circle detector state, set by CDInit
static int m_iVideoWidth = 0;
static int m_iVideoHeight = 0;

// Activity recognition state, set by ARPInit and ARPInitWithMasks
static int m_iImageWidth = 0;
static int m_iImageHeight = 0;
static std::vector<RECT> m_vecRectangles;
// One mask a region, 255 where a pixel is measured; an empty mask measures the whole region
static std::vector<cv::Mat> m_vecMasks;
// The last frame processed since the init; empty before the first
static cv::Mat m_matPreviousImage;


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
ZAF_EXPORT void ARPInit(int iImageWidth, int iImageHeight, int iNrOfRectangles, RECT* rectangles)
{
    m_iImageWidth = iImageWidth;
    m_iImageHeight = iImageHeight;
    m_vecRectangles.assign(rectangles, rectangles + iNrOfRectangles);
    m_vecMasks.assign(iNrOfRectangles, cv::Mat());

    // An init forgets any frame seen before it
    m_matPreviousImage.release();
}

ZAF_EXPORT void ARPInitWithMasks(int iImageWidth, int iImageHeight, int iNrOfMasks, RECT* maskRectangles, unsigned char** maskBuffers, int* maskBytesPerPixel, int* maskBufferLengths)
{
    ARPInit(iImageWidth, iImageHeight, iNrOfMasks, maskRectangles);

    // Mask i covers region i pixel for pixel; only its non-zero pixels are measured
    for (int i = 0; i < iNrOfMasks; i++)
    {
        RECT rect = maskRectangles[i];
        int iMaskWidth = rect.right - rect.left;
        int iMaskHeight = rect.bottom - rect.top;
        m_vecMasks[i] = GrayImage(maskBuffers[i], iMaskWidth, iMaskHeight, maskBytesPerPixel[i], maskBufferLengths[i]) != 0;
    }
}

ZAF_EXPORT int ARPProcessImage(unsigned char* ptr, int iBytesPerPixel, int iBufferLength, int* succeededResults, double* activityResults)
{
    cv::Mat grayImage = GrayImage(ptr, m_iImageWidth, m_iImageHeight, iBytesPerPixel, iBufferLength);

    int iNrOfRectangles = (int)m_vecRectangles.size();
    for (int i = 0; i < iNrOfRectangles; i++)
    {
        succeededResults[i] = 0;
        activityResults[i] = 0.0;

        // On the first frame after an init there is nothing to compare with
        if (m_matPreviousImage.empty())
        {
            continue;
        }

        RECT rect = m_vecRectangles[i];
        cv::Rect roi(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);

        cv::Mat differenceImage;
        cv::absdiff(grayImage(roi), m_matPreviousImage(roi), differenceImage);
        cv::Mat activeImage = differenceImage > ARP_ACTIVITY_THRESHOLD;

        int iNrOfMeasuredPixels = roi.area();
        if (!m_vecMasks[i].empty())
        {
            activeImage &= m_vecMasks[i];
            iNrOfMeasuredPixels = cv::countNonZero(m_vecMasks[i]);
        }

        // A region without a measured pixel has no activity to report
        if (iNrOfMeasuredPixels > 0)
        {
            succeededResults[i] = 1;
            activityResults[i] = cv::countNonZero(activeImage) / (double)iNrOfMeasuredPixels;
        }
    }

    m_matPreviousImage = grayImage;

    return iNrOfRectangles;
}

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
