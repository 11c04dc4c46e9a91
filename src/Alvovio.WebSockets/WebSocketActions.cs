using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Alvovio.WebSockets
{
    /// <summary>
    /// This class declares well-known IEP DAO socket actions
    /// </summary>
    public static class WebSocketActions
    {
        /// <summary>
        /// The NSE initial Websocket connect action
        /// </summary>
        public static readonly Guid NSE = new Guid("60C00EF0-9DD9-4F52-BCF8-E4116A4470BE");
        /// <summary>
        /// The policy request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid Policy = new Guid("32FB5E6D-4E8B-4965-9E4F-9642A99A95E6");
        /// <summary>
        /// The create resource request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid CreateResource = new Guid("CD0F49CB-62A0-473F-85B4-BD46E8E1D839");
        /// <summary>
        /// The site-transfer request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid SiteTransfer = new Guid("44AE6C80-A798-4BBD-8302-760E5710C0A4");
        /// <summary>
        /// The client certificate request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid ClientCertificate = new Guid("1B6EDB3D-CFB3-4D9E-BABC-D57846AE6FEC");
        /// <summary>
        /// The client certificate migration request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid ClientCertificateMig = new Guid("6CC08839-9CBD-4854-9C44-ACFF14CA24D7");
        /// <summary>
        /// The push-policy request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PushPolicy = new Guid("B491B452-A761-4455-9AD9-8317CFE546BE");
        /// <summary>
        /// The execute task request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid ExecuteTask = new Guid("15001B83-8745-4EE3-942B-1BAE778D5FB6");
        /// <summary>
        /// The package snapshot request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PackageSnapshot = new Guid("86F6A914-9E74-4A35-AAF3-449647D62288");

        /// <summary>
        /// The package info request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PackageInfo = new Guid("33AEF002-9F9B-40F1-AF38-090792322386");

        /// <summary>
        /// The info request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid SiteServerInfo = new Guid("3D235F92-C3C4-49E3-AB69-BB50AA12CC7A");
        /// <summary>
        /// The authentication request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid Authentication = new Guid("A37D3FB2-79B0-423E-BB27-D4364824EF68");
        /// <summary>
        /// The get status request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid GetStatus = new Guid("7B9C161A-2A57-4319-9F0E-E4EE3C6006D0");
        /// <summary>
        /// The health check datagram action GUID
        /// </summary>
        public static readonly Guid Health = new Guid("76A10813-B9AF-401E-8109-C521AD076F68");
        /// <summary>
        /// The get computer count request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid GetComputerCount = new Guid("4972C4DB-A069-4929-9781-918DC26BC23C");
        /// <summary>
        /// The one way request registration datagram action GUID
        /// </summary>
        public static readonly Guid Register = new Guid("BF18D158-BC65-4E7F-8D20-637DE5EFB7FC");
        /// <summary>
        /// The get web server url list request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid GetClientTaskServers = new Guid("3C81AE14-C7C0-4988-BBB8-5DD3976A7A84");
        /// <summary>
        /// The get task list request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid GetTasks = new Guid("DAE13C4B-F44D-4E5A-9691-CB6B4C73BA3E");
        /// <summary>
        /// The send task completion status request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PostStatus = new Guid("71DCC1A8-1D1A-4EDE-927C-E855EE75BEB4");
        /// <summary>
        /// The get items request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid GetTaskItems = new Guid("9BED476A-CE67-4241-8A24-878E8FE29A0E");
        /// <summary>
        /// The send task notification request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PostNotification = new Guid("BAF05EE2-8B5B-4F0B-B992-B4D80448C8CF");
        /// <summary>
        /// The send items to be saved in the task server request and response exchange datagram action GUID
        /// </summary>
        public static readonly Guid PersistentSettings = new Guid("F309131A-7828-4CF0-A4EE-B84284F5B926");
        /// <summary>
        /// The client-bound tickle datagram action GUID
        /// </summary>
        public static readonly Guid TickleClient = new Guid("B63ED8BB-48C1-4A54-A728-E0F962960213");
        /// <summary>
        /// The TS-bound tickle datagram action GUID
        /// </summary>
        public static readonly Guid TickleTS = new Guid("12454640-15C9-495E-9A64-55A81A9E493B");

        /// <summary>
        /// Close connection datagram action GUID
        /// </summary>
        public static readonly Guid CloseConnection = new Guid("9b333b6d-a53f-4c47-8f0a-d451ce8530e1");

        /// <summary>
        /// Read-only, so a caller that tries to add to the shared fallback gets
        /// NotSupportedException instead of changing it.
        /// </summary>
        private static readonly IDictionary<Guid, String> EmptyDictionary =
            new ReadOnlyDictionary<Guid, String>(new Dictionary<Guid, String>());

        /// <summary>
        /// Built once on first use by reflecting over this class's public static fields. Any new
        /// public static readonly Guid field is named automatically, with no other registration
        /// needed.
        /// </summary>
        private static readonly Lazy<IDictionary<Guid, String>> ActionNamesInstance =
            new Lazy<IDictionary<Guid, String>>(() =>
            {
                try
                {
                    var info = typeof(WebSocketActions).GetFields(BindingFlags.Static |
                                                                  BindingFlags.Public);
                    // info.Length is only an upper bound, because non-Guid fields are skipped.
                    var dict = new Dictionary<Guid, String>(info.Length);
                    foreach (var i in info)
                    {
                        // The private dictionaries are not returned by this query. The check keeps
                        // any future public non-Guid field out of the map.
                        if (i.FieldType != typeof(Guid))
                            continue;

                        // Static fields are read with a null target.
                        var guid = (Guid) i.GetValue(null);
                        // Plain assignment means two fields with the same GUID do not throw, as
                        // Add would. The later field wins. The value for NSE, for example, becomes
                        // 'NSE' (60c00ef0-9dd9-4f52-bcf8-e4116a4470be).
                        dict[guid] = $"'{i.Name}' ({guid})";
                    }

                    return dict;
                }
                catch
                {
                    // ignored
                }

                // Any reflection failure leaves the empty map. Lazy caches it for the life of the
                // process, so IsWellKnownAction is then false for every GUID.
                return EmptyDictionary;
            });

        private static IDictionary<Guid, String> ActionNames => ActionNamesInstance.Value;

        /// <summary>
        /// Checks if the specified action is found
        /// </summary>
        public static Boolean IsWellKnownAction(Guid action)
        {
            return ActionNames.ContainsKey(action);
        }

        /// <summary>
        /// Returns the friendly name of the specified action GUID
        /// </summary>
        public static String ToString(Guid action, Boolean returnGuidForUnknown = true)
        {
            // An unknown GUID yields its bare string, without a name or quotes, or null when
            // returnGuidForUnknown is false.
            return ActionNames.TryGetValue(action, out var name)
                ? name
                : returnGuidForUnknown
                    ? action.ToString()
                    : null;
        }
    }
}
