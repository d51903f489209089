/*
 * Starts or stops a Windows service by name through ServiceController and turns the result into an
 * InstallErrorCode integer instead of throwing. A service that is already in the wanted state
 * counts as success with no action taken. Otherwise the method waits up to three minutes for that
 * state. A timeout maps to NOT_START or NOT_STOP, a missing service (Win32 error 1060) maps to
 * NOT_FOUND, and any other exception maps to UNKNOWN_EXCEPTION.
 */
using System;
using System.ServiceProcess;
using DORTAVO.Installer;

namespace DORTAVO.ServiceProcess
{
    class WindowsServiceInfo
    {
        //サービス開始
        public static int StartWindowsService(string ServiceName)
        {
            ServiceController target = null;
            try
            {
                // The using block disposes the controller on every exit path, including the early
                // returns and thrown exceptions.
                using (target = new ServiceController(ServiceName))
                {
                    if (target != null)
                    {
                        // Reading Status is the first call that contacts the service, so lookup
                        // and permission errors surface here.
                        if (target.Status != ServiceControllerStatus.Running)
                        {
                            target.Start();
                            // TimeSpan(0, 3, 0) is 3 minutes; WaitForStatus throws
                            // System.ServiceProcess.TimeoutException when it runs out.
                            target.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 3, 0));
                        }
                    }
                    else
                    {
                        return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException) //開始できない
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_START;
            }
            catch (System.TimeoutException) //開始できない
            {
                // A general System.TimeoutException maps to the same code as the service-specific
                // timeout.
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_START;
            }
            catch (InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060) //見つからない
            {
                // ERROR_SERVICE_DOES_NOT_EXIST: the constructor never returns null; reading Status
                // throws instead.
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
            }
            catch //例外エラー
            {
                // Everything else is caught here, for example an InvalidOperationException whose
                // inner Win32 code is not 1060.
                return InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION;
            }
            // This is reached when the service was already running or reached Running within the
            // wait.
            return InstallErrorCode.INSTALL_SUCCESS;
        }
        //サービス停止
        public static int StopWindowsService(string ServiceName)
        {
            ServiceController target = null;
            try
            {
                using (target = new ServiceController(ServiceName))
                {
                    if (target != null)
                    {
                        if (target.Status != ServiceControllerStatus.Stopped)
                        {
                            target.Stop();
                            // The same three-minute limit applies when waiting for Stopped.
                            target.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 3, 0));
                        }
                    }
                    else
                    {
                        return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException) //停止できない
            {

                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_STOP;
            }
            catch (System.TimeoutException) //停止できない
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_STOP;
            }
            catch (InvalidOperationException e) when ((e.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1060) //見つからない
            {
                // ERROR_SERVICE_DOES_NOT_EXIST: the constructor never returns null; reading Status
                // throws instead.
                return InstallErrorCode.INSTALL_ERROR_SERVICE_NOT_FOUND;
            }
            catch //この他の例外エラー
            {
                return InstallErrorCode.INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION;
            }
            // This is reached when the service was already stopped or stopped within the wait.
            return InstallErrorCode.INSTALL_SUCCESS;
        }
    }
}
