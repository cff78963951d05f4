/*
 * Splits a byte stream into frames and builds frames for sending. Each frame is one type byte, a
 * three-byte big-endian body length and the body. Feed keeps state between calls, either
 * collecting a split header or filling a body buffer. It calls the handler set through
 * SetFrameHandler once for each complete frame, passing a new array holding that whole frame. The
 * static helpers build a frame, read its type or length, strip its header, or cut the first frame
 * from a buffer.
 */
using Serilog;
using System;
using System.Linq;

namespace midaLio
{
    #region PREQUEST/PRESPONSE
    internal sealed class MessageFramer
    {
        #region ENUM EXTENDED HEADER

        internal enum MessageType
        {
            /// <summary>
            /// Frame writes the value into a single byte, so each type must fit in 0 to 255.
            /// </summary>
            Unknown          = 0,
            NoOp             = 1,
            PS_Start         = 3,
            PS_Next          = 4,
            PV_Start         = 5,
            PV_Next          = 6,
            U_OPACK          = 7,
            E_OPACK          = 8,
            P_OPACK          = 9,
            PA_Req           = 10,
            PA_Rsp           = 11,
            SessionStartRequest    = 16,
            SessionStartResponse   = 17,
            SessionData            = 18,
            FamilyIdentityRequest  = 32,
            FamilyIdentityResponse = 33,
            FamilyIdentityUpdate   = 34
        }

        internal enum FrameState
        {
            Header = 0,
            Body   = 1
        }

        #endregion

        #region MEMBERS

        // Positional Reassembly
        private FrameState _state;
        private byte[]     _buffer;
        private int        _bufferedCount;
        /// <summary>
        /// This must be set before Feed completes a frame, since every delivery invokes it
        /// directly.
        /// </summary>
        private Action<byte[]> _frameHandler;
        /// <summary>
        /// Holds header bytes that arrive split across Feed calls. _headerCount tells how many are
        /// filled.
        /// </summary>
        private readonly byte[] _header = new byte[4];
        private int        _headerCount;

        #endregion

        #region CONSTRUCTORS

        public MessageFramer()
        {
            _state = FrameState.Header;
        }

        #endregion

        #region PROPERTIES

        public Action<byte[]> GetFrameHandler()
        {
            return _frameHandler;
        }

        public void SetFrameHandler(Action<byte[]> handler)
        {
            _frameHandler = handler;
        }

        #endregion

        #region METHODS

        // FRAME/PARSING
        public void Feed(byte[] data, int length)        // FrameReassemblyAndParse
        {
            // Only the first length bytes of data are read, starting at index 0. For example,
            // feeding [t,0,0,5,a,b] takes the direct path: it allocates 9 bytes, finds only 6
            // present, buffers them and switches to Body. A later feed of 3 bytes fills the
            // remaining 3 and delivers the frame.
            int position = 0;
            while (position < length)
            {
                switch (_state)
                {
                    // Parsing Frame Segment by position
                    case FrameState.Header: //步骤1
                        int headerAvailable = length - position;
                        // The slow path runs when a header is already partly collected or fewer
                        // than four bytes remain. Otherwise the length can be read straight from
                        // data.
                        if (_headerCount > 0 || headerAvailable < 4)
                        {
                            // Header split across reads: collect the four header bytes first
                            int take = Math.Min(4 - _headerCount, headerAvailable);
                            Array.Copy(data, position, _header, _headerCount, take);
                            _headerCount += take;
                            position += take;
                            if (_headerCount < 4)
                            {
                                return;
                            }
                            _headerCount = 0;
                            _buffer = new byte[ReadBodyLength(_header, 0) + 4];
                            Array.Copy(_header, 0, _buffer, 0, 4);
                            _bufferedCount = 4;
                            // A frame with an empty body is complete once its header is in, so it
                            // is delivered at once, and the state stays Header for the next frame.
                            if (_buffer.Length == 4)
                            {
                                GetFrameHandler()(_buffer);
                                break;
                            }
                            _state = FrameState.Body;
                            break;
                        }
                        int frameDynamicLength = ReadBodyLength(data, position);
                        _buffer = new byte[frameDynamicLength + 4];
                        // The whole frame is present here, so it is copied out and delivered, and
                        // the loop continues with any bytes that follow.
                        if (position + frameDynamicLength + 4 <= length)
                        {
                            Array.Copy(data, position, _buffer, 0, frameDynamicLength + 4);
                            GetFrameHandler()(_buffer);
                            position = position + frameDynamicLength + 4;
                            break;
                        }
                        // Only part of the frame has arrived. The bytes present are kept, and the
                        // next call resumes in Body with _bufferedCount bytes already filled.
                        _bufferedCount = length - position;
                        Array.Copy(data, position, _buffer, 0, _bufferedCount);
                        _state = FrameState.Body;
                        return;

                    case FrameState.Body: //步骤2
                        int remaining = _buffer.Length - _bufferedCount;
                        int available = length - position;
                        // Only the bytes this frame still needs are copied. Bytes left over belong
                        // to the next frame and are handled by the loop in Header state.
                        if (available >= remaining)
                        {
                            //Appends the value left in Segment recieved from stream and data read stream.
                            Array.Copy(data, position, _buffer, _bufferedCount, remaining);
                            position += remaining;
                            GetFrameHandler()(_buffer);
                            _state = FrameState.Header;
                        }
                        else
                        {
                            Array.Copy(data, position, _buffer, _bufferedCount, available);
                            _bufferedCount += available;
                            return;
                        }
                        break;
                }
            }
        }

        public static byte[] Frame(MessageType type, byte[] body)    // CreateFrame
        {
            int bodyLength = body.Length;
            var Temp2 = new byte[bodyLength + 4];
            // Only the low 24 bits of the length are written, so bodies up to 16,777,215 bytes
            // fit. For example, a length of 300 becomes the bytes 0x00, 0x01, 0x2C.
            Temp2[0] = (byte)type;
            Temp2[1] = (byte)(bodyLength >> 16);
            Temp2[2] = (byte)(bodyLength >> 8);
            Temp2[3] = (byte)bodyLength;
            Array.Copy(body, 0, Temp2, 4, bodyLength);
            return Temp2;
        }

        public static MessageType GetMessageType(byte[] data) // GetFrameEH
        {
            if (data.Length < 1)
            {
                throw new ArgumentException(StringDecoder.Decode(">O\nx_\"q32reE|y$\"v&0ve\t~_7s^73m_\u001cb\u0003axpp\\;?lW<afjJ="));
            }
            // A cast to an enum does not check the value, so a byte that matches no member still
            // comes back as a MessageType.
            return (MessageType)data[0];
        }

        public static int ReadBodyLength(byte[] data, int offset) // GetFramePayloadLength
        {
            if (data.Length - offset < 4)
            {
                throw new ArgumentException(StringDecoder.Decode("}s3t_!w8~fm|[6x\u001fcj{w[8p\u0016ald\"e^$<]]\u00067}S7uw{sJ="));
            }
            // The byte at offset is the type and is skipped. The next three bytes form the length,
            // most significant first.
            return (data[offset + 1] << 16) + (data[offset + 2] << 8) + data[offset + 3];
        }

        public static byte[] Unframe(byte[] data) // GetFramePayload
        {
            int bodyLength = ReadBodyLength(data, 0);
            // Bytes after the declared body are ignored. Only a buffer shorter than the header
            // plus the declared length is rejected.
            if (data.Length - 4 < bodyLength)
            {
                throw new ArgumentException(StringDecoder.Decode("}s3t_!w8~fm|[>e\u0002~\"d~ec2*;f\u000f^\u001aax^#&VQo`jt)v }\"<\u007f\u007fx0l"));
            }
            byte[] RetBytes = new byte[bodyLength];
            Array.Copy(data, 4, RetBytes, 0, bodyLength);
            return RetBytes;
        }

        public static byte[] ExtractFrame(byte[] data)
        {
            if (data.Length < 4)
            {
                throw new ArgumentException(StringDecoder.Decode("6~d?dmw}jx"));
            }
            // The total length is the header's four bytes plus the declared body, and only that
            // many bytes are returned from the start of data.
            int frameLength = ((data[1] << 16) + (data[2] << 8) + data[3]) + 4;
            if (data.Length < frameLength)
            {
                throw new ArgumentException(StringDecoder.Decode("}s3t_!w8~fm|\u001b2?34?Z~^\u0014|^!s3s}vvl\u0011m_ppf"));
            }
            byte[] frame = new byte[frameLength];
            Array.Copy(data, frame, frameLength);
            return frame;
        }
        #endregion
    }

    #endregion

}
