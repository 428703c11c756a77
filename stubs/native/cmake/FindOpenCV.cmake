# Stand-in build helper (not the vendor's). find_package(OpenCV COMPONENTS ...) for machines that
# have only Debian's per-module packages (libopencv-core-dev, libopencv-imgproc-dev,
# libopencv-features2d-dev): those ship headers and libraries but not OpenCVConfig.cmake, which
# comes with the libopencv-dev meta package. Uses OpenCVConfig.cmake when it exists, otherwise
# finds the headers and libopencv_<module>.so and defines imported targets opencv_<module>.
find_package(OpenCV CONFIG QUIET COMPONENTS ${OpenCV_FIND_COMPONENTS})
if(OpenCV_FOUND)
  return()
endif()

find_path(OpenCV_INCLUDE_DIR opencv2/core.hpp PATH_SUFFIXES opencv4)
set(OpenCV_LIBS "")
set(_ocv_required OpenCV_INCLUDE_DIR)
foreach(_m IN LISTS OpenCV_FIND_COMPONENTS)
  find_library(OpenCV_${_m}_LIBRARY NAMES opencv_${_m})
  if(OpenCV_INCLUDE_DIR AND OpenCV_${_m}_LIBRARY)
    set(OpenCV_${_m}_FOUND TRUE)
    if(NOT TARGET opencv_${_m})
      add_library(opencv_${_m} UNKNOWN IMPORTED)
      set_target_properties(opencv_${_m} PROPERTIES IMPORTED_LOCATION "${OpenCV_${_m}_LIBRARY}"
                            INTERFACE_INCLUDE_DIRECTORIES "${OpenCV_INCLUDE_DIR}")
    endif()
    list(APPEND OpenCV_LIBS opencv_${_m})
  endif()
  list(APPEND _ocv_required OpenCV_${_m}_LIBRARY)
endforeach()
set(OpenCV_INCLUDE_DIRS "${OpenCV_INCLUDE_DIR}")

include(FindPackageHandleStandardArgs)
find_package_handle_standard_args(OpenCV REQUIRED_VARS ${_ocv_required} HANDLE_COMPONENTS)
