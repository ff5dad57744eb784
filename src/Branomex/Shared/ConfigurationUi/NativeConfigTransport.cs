/*
 * Routes configuration UI messages either to the local handler or over game RPCs to the server.
 * Player-scope requests, and any request made on the server itself, are handled at once. Other
 * requests are wrapped in a packet with a random token, sent to the server peer, and tracked as
 * flights keyed by request ID. Replies whose token matches then fill in a flight, and the UI reads
 * them by polling. Tick has to run often: it registers both RPC names on new peers, drops peers
 * that left, resets state when the network instance or server peer changes, and expires finished
 * flights.
 */
using System;
using System.Collections.Generic;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class PendingCandidate {
        public string ModuleGuid{get;set;}=string.Empty;public string Scope{get;set;}="Player";public string Revision{get;set;}=string.Empty;public string Payload{get;set;}=string.Empty;public string RequestId{get;set;}=string.Empty;
        /// <summary>
        /// Returns a field-by-field copy, so later edits to either object leave the other
        /// unchanged.
        /// </summary>
        internal PendingCandidate Snapshot(){return new PendingCandidate{ModuleGuid=ModuleGuid,Scope=Scope,Revision=Revision,Payload=Payload,RequestId=RequestId};}
    }

    internal sealed class NativeConfigTransport : IDisposable
    {
        /// <summary>
        /// Both RPC names come from the module GUID, so each module has its own request and reply
        /// channel.
        /// </summary>
        private readonly string _requestName,_responseName;
        private readonly Action _newSession;
        private readonly Func<UiConfigRequest,string,bool,UiConfigResponse> _handle;
        /// <summary>
        /// Flight expiry is throttled to at most one pass per minute.
        /// </summary>
        private System.DateTime _nextReceiptExpiry;
        private ZNet _net; private ZRpc _server;
        private readonly HashSet<ZRpc> _registered=new HashSet<ZRpc>();
        private readonly List<ZRpc> _removed=new List<ZRpc>();
        private readonly Dictionary<string,Flight> _flights=new Dictionary<string,Flight>();
        private readonly List<string> _expiredFlights=new List<string>();
        /// <summary>
        /// Identifies this process as a caller to the local handler, so its receipts stay apart
        /// from those of remote peers.
        /// </summary>
        private readonly string _localSession=Guid.NewGuid().ToString("N");
        public NativeConfigTransport(string guid,Func<UiConfigRequest,string,bool,UiConfigResponse> handle,Action newSession){_requestName=guid+".UiConfigV1";_responseName=_requestName+".Reply";_handle=handle;_newSession=newSession;}
        public void Tick()
        {
            ZNet current=ZNet.instance;
            // A new or vanished network instance starts a new handler session, so revisions and
            // receipts from an earlier connection stop matching.
            if(current!=_net){Unregister();_net=current;_server=null;_flights.Clear();_newSession();}
            if(current==null)return;
            var peers=current.GetPeers();_removed.Clear();
            // Registrations on peers that are no longer connected are removed, so a stale RPC
            // object is not kept.
            foreach(ZRpc old in _registered){bool stillConnected=false;foreach(ZNetPeer p in peers)if(p.m_rpc==old){stillConnected=true;break;}if(!stillConnected)_removed.Add(old);}            foreach(ZRpc old in _removed){old.Unregister(_requestName);old.Unregister(_responseName);_registered.Remove(old);}            
            // HashSet.Add returns true only for an unseen RPC, so each peer gets its handlers
            // registered once.
            foreach(ZNetPeer p in peers){if(_registered.Add(p.m_rpc)){p.m_rpc.Register<string>(_requestName,Receive);p.m_rpc.Register<string>(_responseName,ReceiveReply);}}
            // Flights sent to an old server are cleared, because ReceiveReply only takes replies
            // from the current server peer.
            ZRpc server=current.GetServerPeer()?.m_rpc;if(server!=_server){_flights.Clear();_server=server;}
            DateTime now=DateTime.UtcNow;
            if(now<_nextReceiptExpiry)return;
            _nextReceiptExpiry=now.AddMinutes(1);
            _expiredFlights.Clear();
            // Only flights that already hold a reply and are older than ten minutes are removed;
            // flights still waiting stay.
            foreach(KeyValuePair<string,Flight> pair in _flights)
                if(pair.Value.Response!=null&&now-pair.Value.Time>TimeSpan.FromMinutes(10))
                    _expiredFlights.Add(pair.Key);
            foreach(string key in _expiredFlights)_flights.Remove(key);
        }
        public string Exchange(string message)
        {
            UiConfigRequest r=ModuleConfigProtocolV1.ReadRequest(message);Tick();
            UiConfigResponse PendingReply()=>Reply(r,"Pending");
            // The local handler counts Player scope and the server role as authorized.
            if(r.Scope=="Player"||(_net!=null&&_net.IsServer()))return ModuleConfigProtocolV1.WriteResponse(_handle(r,"local:"+_localSession,r.Scope=="Player"||(_net!=null&&_net.IsServer())));
            if(_server==null)return ModuleConfigProtocolV1.WriteResponse(Reply(r,"Denied","Connect to a server to inspect its settings."));
            // A known flight returns its reply, or Pending within two seconds of sending. After
            // that the Poll falls through and is sent to the server as a new flight with a new
            // token, so a late reply to the earlier send no longer matches and is dropped.
            if(r.Operation=="Poll"&&_flights.TryGetValue(r.RequestId,out Flight polled)){if(polled.Response!=null)return ModuleConfigProtocolV1.WriteResponse(polled.Response);if(DateTime.UtcNow-polled.Time<TimeSpan.FromSeconds(2))return ModuleConfigProtocolV1.WriteResponse(PendingReply());}
            // The whole raw message serves as the fingerprint: an identical resend gets the stored
            // or pending reply, and any other message under the same ID and operation is refused.
            if(r.Operation!="Poll"&&_flights.TryGetValue(r.RequestId,out Flight same)&&same.Operation==r.Operation)return ModuleConfigProtocolV1.WriteResponse(same.Fingerprint==message?same.Response??PendingReply():Reply(r,"Invalid","A request ID cannot be reused for another candidate."));
            // The 256-flight cap counts new request IDs only; resending a tracked ID still goes
            // out.
            if(!_flights.ContainsKey(r.RequestId)&&_flights.Count>=256)return ModuleConfigProtocolV1.WriteResponse(Reply(r,"Busy","Too many outstanding requests."));
            // The "N" format gives a 32-character token, the length Receive requires.
            var flight=new Flight{Fingerprint=message,Operation=r.Operation,Token=Guid.NewGuid().ToString("N"),Time=DateTime.UtcNow};_flights[r.RequestId]=flight;
            string wire=ModuleConfigProtocolV1.SerializePayload(new Packet{Token=flight.Token,Message=message});ModuleConfigProtocolV1.CheckMessageSize(wire);_server.Invoke(_requestName,wire);return ModuleConfigProtocolV1.WriteResponse(PendingReply());
        }
        private void Receive(ZRpc rpc,string wire)
        {
            // The server answers only for known peers with a nonzero ID and only for Server scope.
            // It authorizes by the admin check on the peer's host name and echoes the token. Any
            // exception is swallowed, so the client gets no reply and keeps seeing Pending.
            try{if(_net==null||!_net.IsServer())return;ZNetPeer peer=_net.GetPeer(rpc);if(peer==null||peer.m_uid==0)return;Packet packet=ModuleConfigProtocolV1.DeserializePayload<Packet>(wire);if(packet.Token.Length!=32)return;UiConfigRequest request=ModuleConfigProtocolV1.ReadRequest(packet.Message);if(request.Scope!="Server")return;string host=rpc.GetSocket().GetHostName();UiConfigResponse response=_handle(request,host+":"+peer.m_uid,_net.IsAdmin(host));string replyWire=ModuleConfigProtocolV1.SerializePayload(new Packet{Token=packet.Token,Message=ModuleConfigProtocolV1.WriteResponse(response)});ModuleConfigProtocolV1.CheckMessageSize(replyWire);rpc.Invoke(_responseName,replyWire);}
            catch{}
        }
        private void ReceiveReply(ZRpc rpc,string wire)
        {
            // A reply is kept only when it came from the current server peer and its token matches
            // the flight with that request ID, so stray or late replies are ignored.
            try{if(_net==null||_net.IsServer()||rpc!=_net.GetServerPeer()?.m_rpc)return;Packet packet=ModuleConfigProtocolV1.DeserializePayload<Packet>(wire);UiConfigResponse response=ModuleConfigProtocolV1.ReadResponse(packet.Message);if(_flights.TryGetValue(response.RequestId,out Flight flight)&&flight.Token==packet.Token)flight.Response=response;}
            catch{}
        }
        private void Unregister(){foreach(ZRpc rpc in _registered){rpc.Unregister(_requestName);rpc.Unregister(_responseName);}_registered.Clear();_removed.Clear();}
        public void Dispose(){Unregister();_flights.Clear();}        
        /// <summary>
        /// The help text is serialized as the payload; no revision is set on these replies.
        /// </summary>
        private static UiConfigResponse Reply(UiConfigRequest r,string status,string help=""){return new UiConfigResponse{RequestId=r.RequestId,Status=status,Payload=ModuleConfigProtocolV1.SerializePayload(help)};}
        public sealed class Packet{public string Token{get;set;}="";public string Message{get;set;}="";}
        /// <summary>
        /// Response stays null while the flight waits for the server, and Time records when it was
        /// sent.
        /// </summary>
        private sealed class Flight{public DateTime Time;public UiConfigResponse Response;public string Token="",Operation="",Fingerprint="";}
    }
}
