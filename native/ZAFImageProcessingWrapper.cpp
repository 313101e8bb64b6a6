// ZAFImageProcessingWrapper: the native pixel work behind Melbelor.ZAF.ImageProcessing, on OpenCV.
// Every buffer is a locked GDI+ bitmap: 1 byte gray or palette index, 3 bytes B,G,R or 4 bytes B,G,R,A a
// pixel, and rows of iBufferLength / height bytes.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>

#define ZAF_EXPORT extern "C" __attribute__((visibility("default")))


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
ZAF_EXPORT int UtilsCountNonZero(int iWidth, int iHeight, unsigned char* ptr, int iBytesPerPixel, int iBufferLength)
{
    // Row padding is never part of the image, and the gray value leaves alpha out
    return cv::countNonZero(GrayImage(ptr, iWidth, iHeight, iBytesPerPixel, iBufferLength));
}
