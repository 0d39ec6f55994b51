/*
 * Builds the relative paths of this web service's REST resources: constants hold collection roots
 * such as "/alarms" and child templates with placeholders such as "{id}" or "{year}", and static
 * helpers join a root to a child template and fill the placeholders. Every fill goes through
 * ReplaceInUrl, which path-encodes the value and replaces every occurrence of its placeholder, so
 * one value serves a placeholder repeated in a template. Date and time parts are written
 * zero-padded, so a path segment always has a fixed width. Placeholders a helper does not fill
 * stay in its result as literal text.
 */
using System;
using System.Web;

namespace Calrotor.MobileBridge.WebService.Resources
{
    /// <summary>
    /// Identifies the locations of the various resources in this service.
    /// </summary>
    public static class ResourceUris
    {
        #region Resource URIs

        /// <summary>
        /// The alarms collection.  No ending slash!
        /// </summary>
        public const string AlarmsRoot = "/alarms";

        /// <summary>
        /// The alarms on particular date template.
        /// </summary>
        public const string AlarmsOnDateTemplate = "/{year}/{month}/{day}";

        /// <summary>
        /// The alarm template.  No ending slash!
        /// </summary>
        public const string AlarmTemplate = AlarmsOnDateTemplate + "/{id}";

        /// <summary>
        /// The alarm comment template.  No ending slash!
        /// </summary>
        public const string AlarmCommentTemplate = AlarmTemplate + "/comment";

        /// <summary>
        /// The alarm acknowledgement template.
        /// </summary>
        public const string AlarmAcknowledgementTemplate = AlarmTemplate + "/acknowledgement";

        /// <summary>
        /// The alarm thumbnail template.  No ending slash!
        /// </summary>
        public const string AlarmThumbnailTemplate = AlarmTemplate + "/thumbnail";

        /// <summary>
        /// The alarm video template.  No ending slash!
        /// </summary>
        public const string AlarmVideoTemplate = AlarmTemplate + "/video";

        /// <summary>
        /// The alarm view template. No ending slash!
        /// </summary>
        public const string AlarmViewTemplate = AlarmTemplate + "/view";

        public const string AlarmTrigger = "{cameraId}/{policyId}/{alarmText1}/{alarmText2}/trigger";

        /// <summary>
        /// The cameras collection.  No ending slash!
        /// </summary>
        public const string CameraCollection = "/cameras";

        /// <summary>
        /// Relative to CameraCollection, giving "/cameras/withRights" when joined.
        /// </summary>
        public const string CamerasWithRightsTemplate = "/withRights";

        /// <summary>
        /// The camera template.  No ending slash!
        /// </summary>
        public const string CameraTemplate = "/{id}";

        /// <summary>
        /// The camera thumbnail template.
        /// </summary>
        public const string CameraThumbnailTemplate = CameraTemplate + "/thumbnail";

        public const string CarouselCollection = "/carousels";

        public const string ViewsCollection = "/views";

        /// <summary>
        /// DigitalIO builds its path from a literal that matches DigitalIOsCollection plus
        /// DigitalIOTemplate.
        /// </summary>
        public const string DigitalIOsCollection = "/dios";
        public const string DigitalIOTemplate = "/{id}";
        public const string ActivateDigitalIOTemplate = DigitalIOTemplate + "/activate";
        public const string DeactivateDigitalIOTemplate = DigitalIOTemplate + "/deactivate";

        /// <summary>
        /// PlatesOnDate builds its path from a literal that matches this root followed by the three
        /// date placeholders.
        /// </summary>
        public const string PlatesRoot = "/plates";

        /// <summary>
        /// Rule builds its path from a literal that matches RuleCollection plus RuleTemplate; Rules
        /// binds the activate and deactivate templates literally, to the same text.
        /// </summary>
        public const string RuleCollection = "/rules";
        public const string RuleTemplate = "/{id}";
        public const string ActivateRuleTemplate = RuleTemplate + "/activate";
        public const string DeactivateRuleTemplate = RuleTemplate + "/deactivate";

        /// <summary>
        /// ServerFarm uses ServerFarmExportVideoRight directly as its UriTemplate, so changing this
        /// text changes the route.
        /// </summary>
        public const string ServerFarmCollection = "/farm";
        public const string ServerFarmExportVideoRight = "/videoExportRight";

        /// <summary>
        /// Subscription builds its path from a literal that matches this collection plus
        /// SubscriptionTemplate.
        /// </summary>
        public const string SubscriptionsCollection = "/subscriptions";
        public const string SubscriptionTemplate = "/{id}";

        #endregion

        #region URI helpers

        /// <summary>
        /// Gets the alarms on the specified date.
        /// </summary>
        public static string AlarmsOnDate(DateTime date)
        {
            // Only {year}, {month} and {day} are filled; a date in month 3, day 5 yields
            // "/alarms/" + four-digit year + "/03/05".
            return (AlarmsRoot + AlarmsOnDateTemplate).ReplaceDateInUrl(date);
        }

        /// <summary>
        /// Gets a specific alarm.
        /// </summary>
        public static string Alarm(IAlarm alarm)
        {
            // The placeholders are filled from the alarm's timestamp and Id by AlarmLink.
            return AlarmLink(alarm, AlarmTemplate);
        }
        
        /// <summary>
        /// Gets the comment for a alarm.
        /// </summary>
        public static string AlarmComment(IAlarm alarm)
        {
            return AlarmLink(alarm, AlarmCommentTemplate);
        }

        /// <summary>
        /// Gets the acknowledgement for the alarm
        /// </summary>
        public static string AlarmAcknowledgement(IAlarm alarm)
        {
            return AlarmLink(alarm, AlarmAcknowledgementTemplate);
        }

        /// <summary>
        /// Gets the latest thumbnail for a alarm.
        /// </summary>
        public static string AlarmThumbnail(IAlarm alarm)
        {
            return AlarmLink(alarm, AlarmThumbnailTemplate);
        }

        /// <summary>
        /// Gets the generic video of the specified alarm
        /// </summary>
        public static string AlarmVideo(IAlarm alarm)
        {
            return AlarmLink(alarm, AlarmVideoTemplate);
        }

        /// <summary>
        /// Gets the alarm view
        /// </summary>
        public static string AlarmView(IAlarm alarm)
        {
            return AlarmLink(alarm, AlarmViewTemplate);
        }

        /// <summary>
        /// Gets a link to a child of a specific alarm.
        /// </summary>
        public static string AlarmLink(IAlarm alarm, string suffixTemplate)
        {
            // Works for any template relative to AlarmsRoot; the suffix must already carry the
            // date and {id} placeholders, because only those are filled.
            return (AlarmsRoot + suffixTemplate).ReplaceAlarmIdentifiersInUrl(alarm);
        }

        private static string ReplaceAlarmIdentifiersInUrl(this string template, IAlarm alarm)
        {
            // Only the date part of Timestamp is used, so two alarms on the same day differ only
            // in the id segment.
            return template
                .ReplaceDateInUrl(alarm.Timestamp.Date)
                .ReplaceIdInUrl(HttpUtility.UrlPathEncode(alarm.Id));
        }
        
        /// <summary>
        /// Gets a specific camera.
        /// </summary>
        public static string Camera(this string id)
        {
            // The literal equals CameraTemplate, giving "/cameras/{id}" before the id is filled.
            return CameraLink(id, "/{id}");
        }

        private static string CameraLink(string id, string suffix)
        {
            // With id "7" and CameraThumbnailTemplate, "/cameras/{id}/thumbnail" becomes
            // "/cameras/7/thumbnail".
            return (CameraCollection + suffix).ReplaceIdInUrl(id);
        }

        /// <summary>
        /// Gets the latest thumbnail for a camera.
        /// </summary>
        public static string CameraThumbnail(this string id)
        {
            return CameraLink(id, CameraThumbnailTemplate);
        }

        /// <summary>
        /// Gets the live footage for a camera.
        /// </summary>
        public static string CameraLiveFootage(this string id)
        {
            return CameraLink(id, CameraLiveFootageTemplate);
        }

        public static string CameraHistoricFootage(this string id)
        {
            // Only {id} is filled, so the year through {ms} placeholders remain literally in the
            // returned path.
            return CameraLink(id, CameraHistoricFootageTemplate);
        }

        public static string CameraHistoricFootage(string id, DateTime dateTime)
        {
            // Fills all seven date and time placeholders after the id; 15:04:09.007 gives the
            // segments "15/04/09/007" after the date.
            return CameraLink(id, CameraHistoricFootageTemplate).ReplaceDateTimeInUrl(dateTime);
        }

        /// <summary>
        /// Gets the location of a camera.
        /// </summary>
        public static string CameraLocation(this string id)
        {
            return CameraLink(id, CameraLocationTemplate);
        }

        /// <summary>
        /// Gets the PTZ presets for a camera.
        /// </summary>
        public static string CameraLocationPresets(this string id)
        {
            return CameraLink(id, CameraLocationPresetsTemplate);
        }

        /// <summary>
        /// The integer is boxed and written with ToString before encoding.
        /// </summary>
        private static string ReplaceHeightInUrl(this string template, int height)
        {
            return template.ReplaceInUrl("{height}", height);
        }

        private static string ReplaceWidthInUrl(this string template, int width)
        {
            return template.ReplaceInUrl("{width}", width);
        }

        private static string ReplaceIdInUrl(this string template, string id)
        {
            return template.ReplaceInUrl("{id}", id);
        }

        private static string ReplaceInUrl(this string template, string oldValue, object newValue)
        {
            // A null value would fail the assertion and then throw on ToString, so callers must
            // pass non-null values.
            System.Diagnostics.Trace.Assert(newValue != null);
            // Make sure we url encode the values that are replacing the url template spec
            return template.Replace(oldValue, HttpUtility.UrlPathEncode(newValue.ToString()));
        }

        private static string ReplaceDateTimeInUrl(this string template, DateTime dateTime)
        {
            return template.ReplaceDateInUrl(dateTime).ReplaceTimeInUrl(dateTime);
        }

        /// <summary>
        /// Month and day are two digits, so month 3 becomes "03" and day 5 becomes "05".
        /// </summary>
        private static string ReplaceDateInUrl(this string template, DateTime date)
        {
            // Format must be legal url path element
            return template
                .ReplaceInUrl("{year}", date.ToString("yyyy"))
                .ReplaceInUrl("{month}", date.ToString("MM"))
                .ReplaceInUrl("{day}", date.ToString("dd"));
        }

        /// <summary>
        /// "HH" is the 24-hour clock, so 3 PM is written "15"; "fff" always gives three digits, so
        /// 7 ms becomes "007".
        /// </summary>
        private static string ReplaceTimeInUrl(this string template, DateTime time)
        {
            // Format must be legal url path element
            return template
                .ReplaceInUrl("{hour}", time.ToString("HH"))
                .ReplaceInUrl("{minute}", time.ToString("mm"))
                .ReplaceInUrl("{second}", time.ToString("ss"))
                .ReplaceInUrl("{ms}", time.ToString("fff"));
        }

        public static string DigitalIO(string id)
        {
            return "/dios/{id}".ReplaceIdInUrl(id);
        }
        
        /// <summary>
        /// Gets the license plate read for a specific date.
        /// </summary>
        public static string PlatesOnDate(DateTime date)
        {
            return "/plates/{year}/{month}/{day}".ReplaceDateInUrl(date);
        }

        public static string Rule(string id)
        {
            return "/rules/{id}".ReplaceIdInUrl(id);
        }

        public static string Subscription(string id)
        {
            return "/subscriptions/{id}".ReplaceIdInUrl(id);
        }

        public const string CameraLiveFootageTemplate = "/{id}/footage/live";
        /// <summary>
        /// References CameraFootageTemplate, declared further down, which C# allows for constants;
        /// it expands to "/{id}/footage/{year}/{month}/{day}/{hour}/{minute}/{second}/{ms}".
        /// </summary>
        public const string CameraHistoricFootageTemplate = CameraFootageTemplate + "/{year}/{month}/{day}/{hour}/{minute}/{second}/{ms}";
        public const string CameraLocationTemplate = "/{id}/location";
        public const string CameraLocationPresetsTemplate = "/{id}/locationPresets";
        public const string CameraFootageTemplate = CameraTemplate + "/footage";

        #endregion

        public const string CameraLiveImage = CameraTemplate + "/image";
        /// <summary>
        /// These right templates, like the camera templates, are relative to CameraCollection and
        /// hold only the {id} placeholder.
        /// </summary>
        public const string CameraLiveFootageRightTemplate = "/{id}/liveFootageRight";
        public const string CameraHistoricFootageRightTemplate = "/{id}/historicFootageRight";
        public const string CameraPTZPresetsRightTemplate = "/{id}/ptzPresetsRight";

        #region service resources
        
        /// <summary>
        /// The thin client child templates below are relative to this collection and extend
        /// ThinClientTemplate.
        /// </summary>
        public const string ThinClientCollection = "/thinClients";
        public const string ThinClientTemplate = "/{id}";
        public const string ThinClientConnectionStatusTemplate = ThinClientTemplate + "/connectionStatus";
        public const string ThinClientViewChangedTemplate = ThinClientTemplate + "/viewChanged";

        #endregion
    }
}
