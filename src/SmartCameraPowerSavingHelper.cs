using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.SmartCameraSdk;
using Ixvevo.Bridge.Client.SDKs.WindowsNTSDK;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using static MIRIVO.Cross.CommonLib.CrossModulesObserver;
using MIRIVO.Cross.Logging;
using MIRIVO.Cross.SmartCamera;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MIRIVO.Bg.SmartCamera.Model
{
    /// <summary>
    /// The helper class to get and set the status of smart camera and its relative services (including ICSS).
    /// It will check the demanding status at first, and them will change the status of smart camera and its relative services if needed.
    /// The demanding status is stored and also cached in this class to avoid unnecessary status change at the lowlevel services.
    /// </summary>
    public static class SmartCameraPowerSavingHelper
    {
        #region private members
        /// <summary>
        /// null means "not yet set by this class", so the first Try call always sends a command,
        /// since null never equals true or false.
        /// </summary>
        private static bool? _humanPresenceEnabling = null;
        private static bool? _m1Status = null;
        private static readonly CrossModulesObserver _crossModulesobserver = CrossModulesObserver.GetInstance();
        /// <summary>
        /// Stays empty until the first status read succeeds; after that it holds the service name
        /// and later calls skip that read.
        /// </summary>
        private static string _contextSensingServiceName = string.Empty;
        #endregion

        #region private const
        /// <summary>
        /// The service name of context sensing service
        /// </summary>
        private const string intelContextService = "IntelContextService";

        /// <summary>
        /// If the context sensing service status is "ON", bypass set it again.
        /// </summary>
        private const int bypassSucess = 0;

        /// <summary>
        /// If the context sensing service is in the expected status, done to deal with it.
        /// </summary>
        private const int desireStatusArchieved = 1;

        /// <summary>
        /// Cannot finish the task to deal with the status change.
        /// Possibility: 1. The status variable we get is incorrect: it can happened if SCUCService cannot startup properly.
        /// 2. the demanding status has been achieved by other sources.
        /// 3. The NT service do not response in time.
        /// </summary>
        private const int timeoutFailure = -1;

        /// <summary>
        /// The varible used to check the status or startup/stop the NT service are invalid
        /// </summary>
        private const int invalidParameter = -2;

        /// <summary>
        /// Exception occured when try to do something for NT service.
        /// 1. The context sensing service can't startup or shutdown for no reason or for third party softwares.
        /// 2. The calling function for set NT service status are illegal.
        /// </summary>
        private const int gotException = -3;
        #endregion

        /// <summary>
        /// Check the demanding status
        /// </summary>
        /// <returns></returns>
        private static bool ReviewHumanPresenceSupposedStatus()
        {
            // Presence detection is wanted when any of these six presence features is on.
            var storage = SmartCameraStorageDataHelper.GetStorageInfo();
            return storage.IsAdaptiveDimmingOn || storage.IsWalkAwayLockOn || storage.IsWakeOnApproachOn || storage.IsScreenDistanceReminderOn
                || storage.IsScreenTimeRecordOn || storage.IsShoulderSurfingOn;
        }

        /// <summary>
        /// Check the demanding status
        /// </summary>
        /// <returns></returns>
        public static bool ReviewM1SupposedToBeStartedOrStopped()
        {
            // A superset of the presence rule: the same six features plus the four gesture
            // features, so M1 runs whenever presence detection is wanted.
            var storage = SmartCameraStorageDataHelper.GetStorageInfo();
            return storage.IsAdaptiveDimmingOn || storage.IsWalkAwayLockOn || storage.IsWakeOnApproachOn || storage.IsScreenDistanceReminderOn ||
                storage.IsScreenTimeRecordOn || storage.IsShoulderSurfingOn || storage.GestureEnablingStatus[CameraFeatures.AirGesturePauseResume]
                || storage.GestureEnablingStatus[CameraFeatures.AirGestureNextPrevious] || storage.GestureEnablingStatus[CameraFeatures.AirGestureAutoFrame]
                || storage.GestureEnablingStatus[CameraFeatures.GestureMute];
        }

        /// <summary>
        /// Review the demanding status
        /// </summary>
        /// <returns></returns>
        public static bool ReviewContextSensingServiceSupposedStatus()
        {
            // Only three of the presence features need the context-sensing service; screen
            // distance, screen time and shoulder surfing do not.
            var storage = SmartCameraStorageDataHelper.GetStorageInfo();
            return storage.IsAdaptiveDimmingOn || storage.IsWalkAwayLockOn || storage.IsWakeOnApproachOn;
        }

        /// <summary>
        /// Set human presence in late time
        /// </summary>
        /// <param name="state">On or off</param>
        /// <returns></returns>
        public static async Task SetHumanPresence(bool state)
        {
            try
            {
                BgLoggingHelper.Log(string.Format("Human Presence set to = {0}", state), LoggingLevel.Normal);
                // Unlike TrySetHumanPresence this always sends. The cache is written only after
                // the call succeeds, so after a throw the next call sends again.
                await SmartCameraHelper.SetHumanPresenceOnOff(state);
                _humanPresenceEnabling = state;
            }
            catch (HsaClientException e)
            {
                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }

        }

        /// <summary>
        /// Try set human presence
        /// </summary>
        /// <param name="turnOn">True turns it on; false takes the wanted state from storage</param>
        /// <returns></returns>
        public static async Task<bool> TrySetHumanPresence(bool turnOn)
        {
            try
            {
                bool bret = false;
                BgLoggingHelper.Log(string.Format("TrySetHumanPresence turnOn 1= {0}", turnOn), LoggingLevel.Normal);
                // The flag is the wanted state: true forces on, and false means "derive from
                // storage". For example, false with walk-away lock on yields true.
                // Returns true only when a command was sent.
                if (!turnOn)
                {
                    // Only HsaClientException is caught here; other exceptions, including those
                    // from reading storage, reach the caller.
                    turnOn = ReviewHumanPresenceSupposedStatus();
                    BgLoggingHelper.Log(string.Format("TrySetHumanPresence turnOn 2= {0}", turnOn), LoggingLevel.Normal);
                }

                if (_humanPresenceEnabling != turnOn)
                {
                    await SmartCameraHelper.SetHumanPresenceOnOff(turnOn);
                    _humanPresenceEnabling = turnOn;
                    BgLoggingHelper.Log(string.Format("TrySetHumanPresence set Human Presence set to = {0}", _humanPresenceEnabling), LoggingLevel.Normal);
                    bret = true;
                }
                else
                {
                    BgLoggingHelper.Log("Ignore set Human Presence", LoggingLevel.Normal);
                }
                return bret;
            }
            catch (HsaClientException e)
            {
                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
                return false;
            }

        }

        /// <summary>
        /// Set M1 start or stop in late time
        /// </summary>
        /// <param name="start">Start or stop</param>
        /// <returns></returns>
        public static async Task SetM1StartOrStop(bool start)
        {
            BgLoggingHelper.Log(string.Format("SetM1StartOrStop set to start = {0}", start), LoggingLevel.Normal);
            try
            {
                // The call is skipped when the cached state already matches. Other exceptions are
                // logged at Normal level and swallowed; the cache is written only after the call
                // succeeds, so the next call tries again.
                if (_m1Status != start)
                {
                    if (start)
                    {
                        await SmartCameraHelper.Start();
                    }
                    else
                    {
                        await SmartCameraHelper.Stop();
                    }
                    _m1Status = start;
                }
            }
            catch (HsaClientException e)
            {
                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log(string.Format("SetM1StartOrStop {0}", e), LoggingLevel.Normal);
            }

        }

        /// <summary>
        /// Try set M1 start or stop
        /// </summary>
        /// <param name="turnOn">True turns it on; false takes the wanted state from storage</param>
        /// <returns></returns>
        public static async Task<bool> TrySetM1StartOrStop(bool turnOn)
        {
            bool bret = false;
            BgLoggingHelper.Log(string.Format("TryM1Start turnOn 1= {0}", turnOn), LoggingLevel.Normal);
            // Storage is read outside the try, so its exceptions reach the caller. The same flag
            // rule as TrySetHumanPresence applies.
            if (!turnOn)
            {
                turnOn = ReviewM1SupposedToBeStartedOrStopped();
                BgLoggingHelper.Log(string.Format("TryM1Start turnOn 2= {0}", turnOn), LoggingLevel.Normal);
            }

            try
            {
                if (_m1Status != turnOn)
                {
                    if (turnOn) await SmartCameraHelper.Start();
                    else await SmartCameraHelper.Stop();
                    _m1Status = turnOn;
                    BgLoggingHelper.Log(string.Format("TryM1Start set M1 status  set to = {0}", _m1Status), LoggingLevel.Normal);
                    bret = true;
                }
                else
                {
                    BgLoggingHelper.Log("Ignore set m1 status", LoggingLevel.Normal);
                }
                return bret;
            }
            catch (HsaClientException e)
            {
                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                SmartCamHSAConnectionBrokenHandler();
                return false;
            }

            catch (Exception e)
            {
                BgLoggingHelper.Log(string.Format("TrySetM1StartOrStop {0}", e), LoggingLevel.Normal);
                return false;
            }
        }

        /// <summary>
        /// Try set context sensing service
        /// </summary>
        /// <param name="turnOn">True turns it on; false takes the wanted state from storage</param>
        /// <returns></returns>
        public static async Task<bool> TrySetContextSensingServiceStatus(bool turnOn)
        {
            // Status is read only while the service name is unresolved. On later calls it stays 0,
            // so the branch rests on the wanted state, and WaitingIcssStatus reads the live
            // status.
            ulong serviceStatus = 0;
            if (!turnOn)
            {
                turnOn = ReviewContextSensingServiceSupposedStatus();
            }
            try
            {
                if (string.IsNullOrEmpty(_contextSensingServiceName))
                {
                    try
                    {
                        // On HsaClientException the name stays empty, the method returns false,
                        // and the next call tries the read again.
                        serviceStatus = await WindowsNTHelper.GetNTServiceStatusAsync(intelContextService);
                        BgLoggingHelper.Log("ICSS serviceStatus = " + NTServiceStatus.GetFriendlyDescription(serviceStatus), LoggingLevel.Normal);
                        // Checked again after the await because another call may have set it
                        // meanwhile; both write the same name.
                        if (string.IsNullOrEmpty(_contextSensingServiceName))
                        {
                            _contextSensingServiceName = intelContextService;
                        }
                    }
                    catch (HsaClientException e)
                    {
                        BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                        ntHSAConnectionBrokenHandler();
                    }
                    catch (Exception e)
                    {
                        _contextSensingServiceName = string.Empty;
                        BgLoggingHelper.Log(string.Format("GetNTServiceStatusAsync({0}) got exception {1}", serviceStatus, e), LoggingLevel.Normal);
                    }
                }
                if (!string.IsNullOrEmpty(_contextSensingServiceName))
                {
                    #region details

                    // This path also returns false. False means no change was confirmed, not
                    // necessarily a failure. True comes only after a start or stop whose follow-up
                    // wait saw the target state.
                    if (turnOn && serviceStatus == NTServiceStatus.ICSS_SERVICE_RUNNING)
                    {
                        BgLoggingHelper.Log(string.Format("{0} already {1}, bypass", _contextSensingServiceName, serviceStatus), LoggingLevel.Normal);
                    }
                    else if (turnOn && serviceStatus != NTServiceStatus.ICSS_SERVICE_RUNNING)
                    {
                        // Bypass happens only if RUNNING is seen on the very first poll. Starting
                        // proceeds on status 7 or STOPPED. At 6000 ms in 500 ms steps this polls
                        // up to 12 times, and reaching RUNNING after the first poll ends in
                        // timeout.
                        var ret = await WaitingIcssStatus(NTServiceStatus.ICSS_SERVICE_RUNNING,
                            new List<ulong> { 7ul, NTServiceStatus.ICSS_SERVICE_STOPPED },
                            6000, 500);
                        if (ret == bypassSucess)
                        {
                            BgLoggingHelper.Log("Ignore set " + _contextSensingServiceName + ", " + NTServiceStatus.GetFriendlyDescription(NTServiceStatus.ICSS_SERVICE_RUNNING), LoggingLevel.Normal);
                        }
                        else if (ret == desireStatusArchieved)
                        {
                            try
                            {
                                // An HsaClientException here is logged and is still followed by
                                // the confirming wait; any other exception returns false.
                                var result = await WindowsNTHelper.StartNTServiceAsync(_contextSensingServiceName);
                                BgLoggingHelper.Log(string.Format("started {0}={1}", _contextSensingServiceName, result), LoggingLevel.Normal);
                            }
                            catch (HsaClientException e)
                            {
                                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                                ntHSAConnectionBrokenHandler();
                            }
                            catch (Exception e)
                            {
                                BgLoggingHelper.Log(string.Format("StartNTServiceAsync({0}) got exception {1}", _contextSensingServiceName, e), LoggingLevel.Warning);
                                return false;
                            }
                            // RUNNING is both the bypass and the desired value, so either code
                            // confirms the service runs.
                            ret = await WaitingIcssStatus(NTServiceStatus.ICSS_SERVICE_RUNNING,
                                new List<ulong> { NTServiceStatus.ICSS_SERVICE_RUNNING },
                                6000, 500);
                            return (ret == bypassSucess || ret == desireStatusArchieved);
                        }
                        else
                        {
                            BgLoggingHelper.Log(string.Format("waiting {0} status= {1}", _contextSensingServiceName, ret), LoggingLevel.Warning);
                        }

                    }
                    else if (serviceStatus != NTServiceStatus.ICSS_SERVICE_STOPPED)
                    {
                        // Reached when the service is wanted off; on the first call an already
                        // stopped service falls to the last branch instead. Mirror of the start
                        // wait: bypass if STOPPED on the first poll, stop when status is 7 or
                        // RUNNING.
                        var ret = await WaitingIcssStatus(NTServiceStatus.ICSS_SERVICE_STOPPED,
                            new List<ulong> { 7ul, NTServiceStatus.ICSS_SERVICE_RUNNING },
                            6000, 500);
                        BgLoggingHelper.Log(string.Format("try stop {0} waiting result {1}", _contextSensingServiceName, ret), LoggingLevel.Normal);
                        if (ret == bypassSucess)
                        {
                            BgLoggingHelper.Log("Ignore set " + _contextSensingServiceName + ", " + NTServiceStatus.GetFriendlyDescription(NTServiceStatus.ICSS_SERVICE_STOPPED), LoggingLevel.Normal);
                        }
                        else if (ret == desireStatusArchieved)
                        {
                            try
                            {
                                var result = await WindowsNTHelper.StopNTServiceAsync(_contextSensingServiceName);
                                BgLoggingHelper.Log(string.Format("Stopped {0}={1}", _contextSensingServiceName, result), LoggingLevel.Normal);
                            }
                            catch (HsaClientException e)
                            {
                                BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                                ntHSAConnectionBrokenHandler();
                            }
                            catch (Exception e)
                            {
                                BgLoggingHelper.Log(string.Format("StartNTServiceAsync({0}) got exception {1}", _contextSensingServiceName, e), LoggingLevel.Warning);
                                return false;
                            }

                            // Stopping gets 20000 ms, up to 40 polls at 500 ms, against 6000 ms
                            // for starting.
                            ret = await WaitingIcssStatus(NTServiceStatus.ICSS_SERVICE_STOPPED,
                                new List<ulong> { NTServiceStatus.ICSS_SERVICE_STOPPED },
                                20000, 500);
                            return (ret == bypassSucess || ret == desireStatusArchieved);
                        }
                        else
                        {
                            BgLoggingHelper.Log(string.Format("waiting {0} status= {1}", _contextSensingServiceName, ret), LoggingLevel.Normal);
                        }

                    }
                    else
                    {
                        BgLoggingHelper.Log("Ignore set " + _contextSensingServiceName, LoggingLevel.Normal);
                    }

                    #endregion
                }
                return false;
            }
            catch (Exception e)
            {
                BgLoggingHelper.Log(string.Format("StartOrStopContextSensingService exception {0}", e), LoggingLevel.Normal);
                return false;
            }

        }

        /// <summary>
        /// Try to change the status of NT service have registered in the SCSS lowlevel component
        /// </summary>
        /// <param name="bypassStatus">The status that shoud bypass the operation</param>
        /// <param name="desiredStatus">The status when the condition is satisfied</param>
        /// <param name="timeout">The wating time</param>
        /// <param name="interval">The wating interval</param>
        /// <returns></returns>
        private static async Task<int> WaitingIcssStatus(ulong bypassStatus, List<ulong> desiredStatus, int timeout, int interval)
        {
            // Polls the resolved service. Returns bypassSucess (0) if bypassStatus is seen on the
            // first poll only. Returns desireStatusArchieved (1) when any value in desiredStatus
            // appears, timeoutFailure (-1) when time runs out, invalidParameter (-2) for negative
            // arguments, and gotException (-3) on non-HSA errors.
            ulong serviceStatus = 0;
            int usingTime = 0;
            int count = 0;

            // Zero is allowed: the check sits at the loop end, so a timeout of 0 still polls once.
            if (timeout < 0 || interval < 0)
            {
                BgLoggingHelper.Log("GetNTServiceStatusAsync(" + _contextSensingServiceName + ") invalid parameter", LoggingLevel.Normal);
                return invalidParameter;
            }
            do
            {
                try
                {
                    if (!string.IsNullOrEmpty(_contextSensingServiceName))
                    {
                        serviceStatus = await WindowsNTHelper.GetNTServiceStatusAsync(_contextSensingServiceName);
                        BgLoggingHelper.Log("ICSS serviceStatus = " + NTServiceStatus.GetFriendlyDescription(serviceStatus), LoggingLevel.Normal);
                        if (serviceStatus == bypassStatus && count == 0)
                        {
                            BgLoggingHelper.Log("GetNTServiceStatusAsync(" + _contextSensingServiceName + ") bypassSucess", LoggingLevel.Normal);
                            return bypassSucess;
                        }
                        if (desiredStatus.Contains(serviceStatus))
                        {
                            BgLoggingHelper.Log("GetNTServiceStatusAsync(" + _contextSensingServiceName + ") desireStatusArchieved", LoggingLevel.Normal);
                            return desireStatusArchieved;
                        }
                        BgLoggingHelper.Log(string.Format("wait another {0}ms", interval), LoggingLevel.Normal);
                        await Task.Delay(interval);
                        // usingTime adds interval per poll and ignores the time the status read
                        // itself takes, so the real wait exceeds timeout.
                        usingTime += interval;
                        // count marks that a poll has already happened, which turns off the bypass
                        // rule for later polls.
                        count++;
                    }

                }
                catch (HsaClientException e)
                {
                    BgLoggingHelper.Log(string.Format("HResult: {0} - {1}", e.HResult, e), LoggingLevel.Error);
                    ntHSAConnectionBrokenHandler();
                    // A failed read counts as a poll, so the wait still ends at the timeout.
                    await Task.Delay(interval);
                    usingTime += interval;
                }
                catch (Exception e)
                {
                    BgLoggingHelper.Log(string.Format("GetNTServiceStatusAsync({0}) got  exception {1}", _contextSensingServiceName, e), LoggingLevel.Normal);
                    return gotException;
                }
            } while (usingTime < timeout);
            BgLoggingHelper.Log("GetNTServiceStatusAsync(" + _contextSensingServiceName + ") timeout", LoggingLevel.Normal);
            return timeoutFailure;
        }

        /// <summary>
        /// SRC level error handle: if the DLL cannot connect to lowlevel component
        /// </summary>
        private static void SmartCamHSAConnectionBrokenHandler()
        {
            // Closes the smart camera RPC connection and publishes SmartCamHSAConnectionBroken
            // through the cross-module observer.
            SmartCameraHelper.CloseRPCConnection();
            _crossModulesobserver.Publish(CrossModulesObserverEvent.SmartCamHSAConnectionBroken);
        }

        /// <summary>
        /// NT level error handle: if the DLL cannot connect to lowlevel component
        /// </summary>
        private static void ntHSAConnectionBrokenHandler()
        {
            // Same recovery for the NT service connection; it publishes the same
            // SmartCamHSAConnectionBroken event.
            WindowsNTHelper.CloseRPCConnection();
            _crossModulesobserver.Publish(CrossModulesObserverEvent.SmartCamHSAConnectionBroken);
        }
    }
}
