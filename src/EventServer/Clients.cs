/*
 * Handles one event-server client connection. The constructor may first run a server-side TLS
 * handshake; then an asynchronous read loop gathers bytes, cuts them into brace-delimited messages
 * and dispatches each one. The first accepted message must be an AuthReq, and after it validates,
 * messages are Requests that add or remove ids in per-type subscription sets. AlarmAdded and
 * LicensePlateDetected check those sets to decide whether to serialize an event and write it to
 * this client. A closed connection, a read or processing error, or a rejected login ends with the
 * server removing the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens;
using System.Runtime.Serialization;
using System.Text;
using Calrotor.BaseLibCS;
using Calrotor.MobileBridge.WebService.DTO;

namespace Calrotor.MobileBridge.WebService.EventServer {

    public class ClientState {
        private EventServer _server;

        // Connection
        private Stream _client;
        /// <summary>
        /// Bytes in [0, _bufferCount) have been received but not yet consumed as a complete
        /// message, so a message split across several reads is joined here.
        /// </summary>
        private byte[] _buffer;
        private int _bufferCount;

        // Authorization
        private AuthReq _auth;

        // Subscriptions
        private Dictionary<string, Dictionary<string, string>> _subscriptions;

        /// <summary>
        /// With ssl set, _client is replaced by the SslStream and reading starts only after the
        /// handshake completes in CertificateExchanged; without it, reading starts at once on the
        /// raw stream.
        /// </summary>
        public ClientState(EventServer server, Stream client, bool ssl, string certThumbprint) {
            _server           = server;
            _client           = client;
            _buffer           = new byte[4096];
            _bufferCount      = 0;
            _subscriptions    = new Dictionary<string, Dictionary<string, string>>();

            if (ssl) {
                var sslStream            = new SslStream(client);
                var store                = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.MaxAllowed);
                // The certificate comes from the local machine personal store by thumbprint, and
                // cert[0] takes the first match.
                var cert                 = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
                this._client             = sslStream;
                // The server does not require a client certificate, allows TLS 1.1 or 1.2 and
                // skips the revocation check.
                sslStream.BeginAuthenticateAsServer(cert[0], false, SslProtocols.Tls11 | SslProtocols.Tls12, false, this.CertificateExchanged, null);
            } else {
                this.BeginRead();
            }
        }

        /// <summary>
        /// Empty until an AuthReq has been accepted, because _auth stays null until then.
        /// </summary>
        public string User          { get { return _auth == null ? string.Empty : _auth.User; } }

        public void Close() {
            _client.Close();
        }

        protected void BeginRead() {
            // Each read fills only the free tail after _bufferCount, so unconsumed bytes from
            // earlier reads are kept in front of the new ones.
            _client.BeginRead(_buffer, _bufferCount, _buffer.Length - _bufferCount, this.ClientData, null);
        }

        /// <summary>
        /// Completion callback of the TLS handshake; a failed handshake is logged and the client is
        /// dropped without ever reading.
        /// </summary>
        protected void CertificateExchanged(IAsyncResult ar) {
            try {
                (_client as SslStream).EndAuthenticateAsServer(ar);
                this.BeginRead();
            }
            catch (Exception e) {
                AILog.Log(e);
                _server.RemoveClient(this);
            }
        }

        /// <summary>
        /// Read-loop callback: it records the bytes, consumes any complete messages, then issues
        /// the next read, so only one read is ever outstanding.
        /// </summary>
        protected void ClientData(IAsyncResult ar) {
            try {
                var count       = _client.EndRead(ar);
                // A zero-byte read means the peer closed the connection.
                if (count != 0) {
                    // Any received data counts as activity for the server's listener timer.
                    _server.RestartTCPListenerTimer();
                    _bufferCount += count;
                    // Compaction must finish before the next BeginRead, because that read's offset
                    // and length are computed from _bufferCount.
                    this.ProcessPossibleCommand();
                    this.BeginRead();
                } else {
                    _server.RemoveClient(this);
                }
            } catch (ObjectDisposedException) {
                _server.RemoveClient(this);
            } catch (Exception e) {
                // Exceptions from message processing (serializer errors, failed writes) also land
                // here, so any bad message drops the client.
                AILog.Log(e);
                _server.RemoveClient(this);
            }
        }

        /// <summary>
        /// Scans for top-level brace pairs and hands each span to the overload below. For the bytes
        /// {"a":{}}{"b" the outer '}' at index 7 ends a message spanning 0..7. Those 8 bytes are
        /// then shifted out and _bufferCount drops by 8, and i = -1 restarts the scan at index 0.
        /// The unfinished {"b" stays buffered for the next read.
        /// </summary>
        protected void ProcessPossibleCommand() {
            // Data shorter than 10 bytes is left untouched until more arrives.
            if (_bufferCount < 10) return;

            var start       = 0;
            var depth       = 0;
            for (int i = 0; i < _bufferCount; i++) {
                switch (_buffer[i]) {
                case (byte)'{': if (++depth == 1) start = i; break;
                case (byte)'}':
                    if (--depth <= 0) {
                        this.ProcessPossibleCommand(start, i);
                        Array.Copy(_buffer, i + 1, _buffer, 0, _bufferCount - i - 1);
                        _bufferCount -= (i + 1);
                        i = -1;
                    }
                    break;
                }
            }
        }

        protected void ProcessPossibleCommand(int start, int end) {
            // The end index is inclusive, so a span of 3..40 gives a 38-byte stream over the
            // shared buffer without copying.
            var stream      = new MemoryStream(_buffer, start, end - start + 1);
            // Until _auth is set, every message is parsed as an authorization request.
            if (_auth == null) {
                this.ProcessAuthCommand(stream);
            } else {
                try {
                    // The user is bound to the authorization manager only while this request runs;
                    // the finally block clears it so the next message or event does not inherit
                    // it.
                    _server.AuthorizationManager.UseUser(_auth.User);
                    this.ProcessRequest(stream); 
                } finally {
                    Authorization.AuthorizationManager.ClearUser();
                }
            }
        }

        /// <summary>
        /// A message that does not deserialize as AuthReq gets a 400 and the connection stays open
        /// for another try. A rejected login gets a 401 and then the client is removed.
        /// </summary>
        protected void ProcessAuthCommand(Stream stream) {
            var auth        = Serializers.AuthReqSerializer.ReadObject(stream) as AuthReq;
            if (auth == null) {
                this.WriteResponse(400, "Must send authorization");
                return;
            }
            try {
                _server.Authenticator.Validate(auth.User, auth.Pass);
                _auth = auth;
                this.WriteResponse(200, "Ok");
            } catch (SecurityTokenException e) {
                AILog.Log(e);
                this.WriteResponse(401, "Not authorized: " + e.Message);
                _server.RemoveClient(this);
            }
        }

        protected void ProcessRequest(Stream stream) {
            var req         = Serializers.RequestSerializer.ReadObject(stream) as Request;
            if (req == null) {
                this.WriteResponse(400, "Bad request");
                return;
            }
            switch (req.Command) {
                // Command names are matched exactly and case-sensitively.
                case "Subscribe":	 this.ProcessSubscribe(req.Type, req.IDs); break;
                case "Unsubscribe":	 this.ProcessUnsubscribe(req.Type, req.IDs); break;
                default:             this.WriteResponse(400, "Bad command type"); break;
            }
        }

        /// <summary>
        /// IDs is a comma-separated list, and each type keeps its ids in a dictionary used as a
        /// set. Subscribing "a,b" and then "b,c" leaves a, b and c. Repeats are harmless, and Split
        /// does not trim, so " b" and "b" are different ids.
        /// </summary>
        protected void ProcessSubscribe(string type, string ids) {
            var split       = ids.Split(',');
            Dictionary<string, string> typeSubs;
            if (!_subscriptions.TryGetValue(type, out typeSubs)) {
                _subscriptions[type] = typeSubs = new Dictionary<string, string>();
            }
            foreach (var id in split) typeSubs[id] = id;
            this.WriteResponse(200, "Ok");
        }

        /// <summary>
        /// Unknown types or ids are ignored and the reply is still 200; the type's set stays even
        /// when it becomes empty.
        /// </summary>
        protected void ProcessUnsubscribe(string type, string ids) {
            Dictionary<string, string> typeSubs;
            if (_subscriptions.TryGetValue(type, out typeSubs)) {
                foreach (var id in ids.Split(',')) typeSubs.Remove(id);
            }
            this.WriteResponse(200, "Ok");
        }

        protected void WriteResponse(int code, string str) {
            var stream      = new MemoryStream();
            Serializers.ResponseSerializer.WriteObject(stream, new Response {
                ResponseCode    = code,
                Message         = str
            });
            // GetBuffer can return a larger array than was written, so Position limits the write
            // to the serialized bytes.
            this.WriteToClient(stream.GetBuffer(), 0, (int)stream.Position);
        }

        protected void WriteAlarm(AlarmEventArgs e) {
            var stream      = new MemoryStream();
            Serializers.AlarmSerializer.WriteObject(stream, e.Alarm.ToAlarmDTO());
            this.WriteToClient(stream.GetBuffer(), 0, (int)stream.Position);
        }

        protected void WritePlate(LicensePlateInstanceEventArgs e) {
            var stream      = new MemoryStream();
            Serializers.PlateSerializer.WriteObject(stream, DTO.Converter.ToPlateDTO(e.Plate, _server.PlateRepository));
            WriteToClient(stream.GetBuffer(), 0, (int)stream.Position);
        }

        /// <summary>
        /// Writes run synchronously on the calling thread and count as activity for the server's
        /// listener timer.
        /// </summary>
        private void WriteToClient(byte[] data, int offset, int count) {
            _server.RestartTCPListenerTimer();
            _client.Write(data, offset, count);
        }

        /// <summary>
        /// A match on the alarm's camera id or on its policy id as a string sends the alarm once,
        /// even when both match.
        /// </summary>
        public void AlarmAdded(object sender, AlarmEventArgs e) {
            var send        = false;
            Dictionary<string, string> subs;
            if (_subscriptions.TryGetValue("Camera", out subs) && subs.ContainsKey(e.Alarm.Camera.Id)) send = true;
            if (_subscriptions.TryGetValue("Rule", out subs)) {
                if (subs.ContainsKey(e.Alarm.PolicyId.ToString())) send = true;
            }
            if (send) this.WriteAlarm(e);
        }

        /// <summary>
        /// A camera subscription is matched by the GUID string that the plate repository maps from
        /// the numeric camera id. A rule subscription matches only the literal id "LPR".
        /// </summary>
        public void LicensePlateDetected(object sender, LicensePlateInstanceEventArgs e) {
            var send = false;
            Dictionary<string, string> subs;
            if (_subscriptions.TryGetValue("Camera", out subs))
            {
                uint cameraID = (uint)e.Plate.CameraId;
                string cameraGuid = _server.PlateRepository.CameraIdToGuid(cameraID);
                if (subs.ContainsKey(cameraGuid)) send = true;
            }
            if (_subscriptions.TryGetValue("Rule", out subs))
            {
                if (subs.ContainsKey("LPR")) send = true;
            }
            if (send) this.WritePlate(e);
        }
    }

    /// <summary>
    /// Login payload whose only serialized member is Basic: base64 of the UTF-8 text "user:pass".
    /// </summary>
    [DataContract]
    public class AuthReq
    {
        [DataMember]
        public string Basic { get; set; }

        public string User {
            get { string u, p; this.DecodeBasic(out u, out p); return u; }
            // The setter decodes the current password first so that re-encoding keeps it while
            // replacing the user; Pass does the same in reverse.
            set { string u, p; this.DecodeBasic(out u, out p);     this.EncodeBasic(value, p); }
        }

        public string Pass {
            get { string u, p; this.DecodeBasic(out u, out p); return p; }
            set { string u, p; this.DecodeBasic(out u, out p);     this.EncodeBasic(u, value); }
        }

        /// <summary>
        /// An empty or null Basic yields empty user and password.
        /// </summary>
        private void DecodeBasic(out string user, out string pass) {
            var basic   = this.Basic;
            if (string.IsNullOrEmpty(basic)) {
                user    = string.Empty;
                pass    = string.Empty;
            } else {
                // Splitting into at most two parts keeps later colons in the password: "usr:pa:ss"
                // gives user "usr" and password "pa:ss".
                var split   = Encoding.UTF8.GetString(Convert.FromBase64String(basic)).Split(new[] { ':' }, 2);
                user        = split[0];
                pass        = split[1];
            }
        }

        private void EncodeBasic(string user, string pass) {
            this.Basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
        }
    }

    /// <summary>
    /// Status reply written to the client for every auth and request message.
    /// </summary>
    [DataContract]
    public class Response
    {
        [DataMember]
        public int ResponseCode { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Subscription request: Command selects the action, Type names the set (such as "Camera" or
    /// "Rule"), and IDs is the comma-separated list.
    /// </summary>
    [DataContract]
    public class Request
    {
        [DataMember]
        public string Command { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string IDs { get; set; }
    }
}
