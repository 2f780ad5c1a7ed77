/*
 * Runs a password check between two connected devices as a five-step exchange of JPAKEManager
 * payloads, carried in PasswordCheckContentMessage objects over the SocketChannel. The connection
 * initiator calls StartCheckPassword first and only announces the check. The other side reports
 * PwdRequired from PasswordCheckRequireHandle, and its own later StartCheckPassword opens round 1.
 * PasswordCheckContentHandle answers each incoming round with the next one, keeping a payload it
 * owes the peer in _currentPayload between calls. Each end finishes by raising VerifyOK with an
 * AesSic built from the derived key; failures raise VerifyFail locally and send
 * PasswordCheckErrorMessage to the peer.
 */
using System;
using Connect2.Util;
using Connect2.Foundation.Util;
using Connect2.Models.Protocol;
using Connect2.Models.Core;
using Connect2.Security;

namespace Connect2.Models.Channel.Cipher
{
    public class PasswordCheck
    {
        /// <summary>
        /// Peer name given to StartCheckPassword, sent again in cancel and error messages.
        /// </summary>
        private string _TargetUserName;
        private string _LocalUserName;
        private string _Password;
        /// <summary>
        /// Created only when a round 1 payload is sent or received; later rounds and
        /// PasswordCheckOKHandle rely on it.
        /// </summary>
        private JPAKEManager jpakeMger;
        private SocketChannel SocketChannel;
        /// <summary>
        /// Decides which side only announces the check, and which side sends its held payload again
        /// at RoundFinished.
        /// </summary>
        private bool _IsConnectionInitiator;
        /// <summary>
        /// A payload computed in one round but sent in a later one; in the normal exchange the
        /// initiator sets it at round 1 and round 3.
        /// </summary>
        private byte[] _currentPayload;
        /// <summary>
        /// Raised with PwdRequired and the peer name, StartPwdCheck, CancelPwdCheck or VerifyFail
        /// with null, or VerifyOK with an AesSic.
        /// </summary>
        public event Action<PasswordCheckState, object> PasswordCheckStateChanged;

        internal PasswordCheck(CoreContext context)
        {
            SocketChannel = context.SocketChannel;
            this._LocalUserName = context.LocalDevice.ID;
            this._IsConnectionInitiator = context.IsConnectionInitiator;
        }

        /// <summary>
        /// 由密码排斥发起方启动通讯
        /// </summary>
        /// <param name="name"></param>
        /// <param name="password"></param>
        public void StartCheckPassword(string name, string password)
        {
            // Stored so PasswordCheckContentHandle can build the JPAKEManager when the peer's
            // round 1 arrives later.
            _Password = password;
            _TargetUserName = name;
            if (_IsConnectionInitiator)
            {
                // The initiator only asks; the peer raises PwdRequired and starts round 1 once its
                // own StartCheckPassword runs.
                SocketChannel.SendPasswordCheckMessage(new PasswordCheckNeedMessage(_TargetUserName));
            }
            else
            {
                // Non-initiator: builds the manager now and sends its first payload directly as
                // Round1.
                jpakeMger = new JPAKEManager(_LocalUserName, password);
                _currentPayload = jpakeMger.GetFirstPayload();
                SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(_currentPayload, PayloadState.Round1));
            }
        }

        /// <summary>
        /// 手动取消密码排斥请求
        /// </summary>
        public void CancelCheck()
        {
            // Only notifies the peer; no local state is reset and no event is raised here.
            SocketChannel.SendCommand(new PasswordCheckCancleMessage(_TargetUserName));
        }

        internal void PasswordCheckRequireHandle(String json)
        {
            PasswordCheckNeedMessage pwMsg = Convertor.FromJson<PasswordCheckNeedMessage>(json);
            // Subscribers receive the name sent in the peer's request.
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.PwdRequired, pwMsg.Name);
        }

        internal void PasswordCheckCancelHandle(string json)
        {
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.CancelPwdCheck, null);
        }

        internal void PasswordCheckErrorHandle(string json)
        {
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyFail, null);
        }

        internal void PasswordCheckOKHandle(string json)
        {
            // Needs jpakeMger from an earlier round, so it must only follow a started exchange;
            // otherwise the call throws.
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyOK, new AesSic(jpakeMger.GetSymmetricKey()));
        }

        internal void PasswordCheckContentHandle(string json)
        {
            // Deserialization sits outside the try, so malformed JSON throws to the caller instead
            // of reaching ReportError.
            PasswordCheckContentMessage msg = Convertor.FromJson<PasswordCheckContentMessage>(json);
            try {
                // Trace: the non-initiator sends Round1, the initiator replies Round2, then
                // Round3, Round4 and RoundFinished alternate. The initiator sends one last
                // RoundFinished, and each side raises VerifyOK when it processes a RoundFinished.
                switch (msg.PayloadState)
                {
                    case PayloadState.Round1:
                        //create after receiving remote payload,since its the payload of local user,if the usrname/pwd is different on both side,the key will be wrong
                        jpakeMger = new JPAKEManager(_LocalUserName, _Password);
                        // The own first payload goes out now as Round2, while the answer to the
                        // peer's payload is held and sent later as Round4.
                        _currentPayload = jpakeMger.GetFirstPayload();
                        byte[] payload = jpakeMger.GetNextPayload(msg.Payload);
                        // Checks the local first payload; a null one ends the check through
                        // ReportError.
                        if (_currentPayload == null)
                        {
                            ReportError();
                            return;
                        }
                        PasswordCheckStateChanged?.Invoke(PasswordCheckState.StartPwdCheck, null);
                        SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(_currentPayload, PayloadState.Round2));
                        // Kept until round 3 arrives.
                        _currentPayload = payload;
                        break;
                    case PayloadState.Round2:
                        byte[] payload2 = jpakeMger.GetNextPayload(msg.Payload);
                        if (payload2 == null)
                        {
                            ReportError();
                            return;
                        }
                        SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(payload2, PayloadState.Round3));
                        break;
                    case PayloadState.Round3:
                        byte[] payload3 = jpakeMger.GetNextPayload(msg.Payload);
                        if (payload3 == null)
                        {
                            ReportError();
                            return;
                        }
                        // Sends the answer to round 1 held since then, and keeps the round 3
                        // answer for RoundFinished.
                        SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(_currentPayload, PayloadState.Round4));
                        _currentPayload = payload3;
                        break;
                    case PayloadState.Round4:
                        byte[] payload4 = jpakeMger.GetNextPayload(msg.Payload);
                      
                        if (payload4 == null)
                        {
                            ReportError();
                            return;
                        }
                        SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(payload4, PayloadState.RoundFinished));
                        break;
                    case PayloadState.RoundFinished:
                        //NO PAYLOAD TO SEND AFTER THIS ONE.
                        byte[] payload5 = jpakeMger.GetNextPayload(msg.Payload);
                      
                        // At this stage the manager must have nothing more to send; a non-null
                        // result counts as failure.
                        if (payload5!=null)
                        {
                            ReportError();
                            return;
                        }
                        if (_IsConnectionInitiator)
                        {
                            // Only the initiator still owes its held payload; the non-initiator
                            // reaches this point last and sends nothing.
                            SocketChannel.SendPasswordCheckMessage(new PasswordCheckContentMessage(_currentPayload, PayloadState.RoundFinished));
                        }

                        _currentPayload = payload5;
                        PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyOK, new AesSic(jpakeMger.GetSymmetricKey()));
                          break;
                }
            }
            catch
            {
                // Any exception from the manager or the channel inside the switch ends here.
                ReportError();
            }
        }
        
        /// <summary>
        /// Fails both ends: VerifyFail is raised locally and a PasswordCheckErrorMessage naming
        /// _TargetUserName goes to the peer.
        /// </summary>
        private void ReportError()
        {
            PasswordCheckStateChanged?.Invoke(PasswordCheckState.VerifyFail, null);
            SocketChannel.SendCommand(new PasswordCheckErrorMessage(_TargetUserName));
        }


    }
}
