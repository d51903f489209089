/*
 * Starts or stops a named Windows service and returns an InstallErrorCode value instead of letting
 * exceptions escape. Each method acts only when the service is not already in the wanted state,
 * then blocks for up to three minutes until that state is reached. A timeout, a missing service
 * (Win32 error 1060) and any other exception each map to their own code.
 */
using System;
using System.ServiceProcess;
using DORTAVO.Installer;

namespace DORTAVO.ServiceProcess
{
    /// <summary>
    /// WindowsService操作のためのクラス
    /// </summary>
    class WindowsServiceInfo
    {
        /// <summary>
        /// 指定 Windows Service を Start する。内部では 最大3分待機する。
        /// </summary>
        /// <param name="ServiceName">サービス名</param>
        /// <returns>取得結果</returns>
        public static Int32 StartWindowsService(String ServiceName)
        {
            ServiceController serviceController = null;
            try
            {
                using (serviceController = new ServiceController(ServiceName))
                {
                    if (serviceController == null)
                    {
                        return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
                    }

                    // A service that is already Running skips Start, so the method returns
                    // INSTALL_SUCCESS without waiting.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        serviceController.Start();
                        // If Running is not reached within 3 minutes, WaitForStatus throws
                        // TimeoutException, which becomes INSTALL_ERROR_SERVICE_NOT_START. The
                        // using block still disposes the controller.
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 3, 0));
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_START;
            }
            catch (InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060)
            {
                // ERROR_SERVICE_DOES_NOT_EXIST: コンストラクタは null を返さず、Status の取得で例外になる
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
            }
            catch
            {
                // Any other failure lands here, including an InvalidOperationException whose
                // native error code is not 1060.
                return InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION;
            }

            return InstallErrorCode.INSTALL_SUCCESS;
        }

        /// <summary>
        /// 指定 Windows Service を Stop する。内部では 最大3分待機する。
        /// </summary>
        /// <param name="ServiceName">Service 名</param>
        /// <returns></returns>
        public static Int32 StopWindowsService(String ServiceName)
        {
            ServiceController serviceController = null;

            try
            {
                using (serviceController = new ServiceController(ServiceName))
                {
                    if (serviceController == null)
                    {
                        return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
                    }

                    // A service that is already Stopped is left alone. Any other status, such as
                    // Running or Paused, gets a Stop request.
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        serviceController.Stop();
                        // If Stopped is not reached within 3 minutes, TimeoutException is raised
                        // and mapped to INSTALL_ERROR_SERVICE_NOT_STOP below.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 3, 0));
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_STOP;
            }
            catch (InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060)
            {
                // ERROR_SERVICE_DOES_NOT_EXIST: コンストラクタは null を返さず、Status の取得で例外になる
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
            }
            catch
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION;
            }

            return InstallErrorCode.INSTALL_SUCCESS;
        }
    }
}
