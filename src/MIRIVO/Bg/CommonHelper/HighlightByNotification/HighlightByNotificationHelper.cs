using System;
using System.Collections.Generic;
using System.Timers;
using MIRIVO.Cross.CommonLib.AppData.HighlightRecord;

namespace MIRIVO.Bg.CommonHelper.HighlightByNotification
{
    /// <summary>
    /// Promotes a feature with a toast once the promotion delay has passed.
    /// </summary>
    public class HighlightByNotificationHelper
    {
        /// <summary>
        /// The promotion delay in seconds; a run may set it shorter.
        /// </summary>
        private const string _delaySetting = "MIRIVO_PROMOTION_DELAY_SECONDS";
        private const int _defaultDelaySeconds = 30 * 60;
        private const string _resourcesUrl = "ms-appx:///MirivoBackgroundTask/Resources/";

        /// <summary>
        /// The resource that names each promoted feature's picture.
        /// </summary>
        private static readonly Dictionary<FeatureName, string> _promotionPictures = new Dictionary<FeatureName, string>
        {
            { FeatureName.IdShoulderSurfing, "ShoulderSurfingPromotionPicture" }
        };

        private Timer _timer;

        public static bool AbleToPromoteByNotification(FeatureName id)
        {
            return _promotionPictures.ContainsKey(id);
        }

        public static string GetNotificationContextUrl(FeatureName id)
        {
            return _resourcesUrl + _promotionPictures[id];
        }

        /// <summary>
        /// Calls the handler once, after the promotion delay.
        /// </summary>
        public void SetToastNotificationTimer(ElapsedEventHandler handler)
        {
            if (!int.TryParse(Environment.GetEnvironmentVariable(_delaySetting), out var delaySeconds) || delaySeconds <= 0)
            {
                delaySeconds = _defaultDelaySeconds;
            }
            _timer = new Timer(delaySeconds * 1000.0) { AutoReset = false };
            _timer.Elapsed += handler;
            _timer.Start();
        }

        public void Cancel(ElapsedEventHandler handler)
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= handler;
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
