using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Core.Pase.Connection.Transport.Btp;
using Zenvatix.Matter.Shared;

namespace midaLio {
    internal static class RetryHelper {
        public static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, string operationName, int maxAttempts, int delayMilliseconds) {
            for (int attempt = 1; attempt <= maxAttempts; attempt++) {
                try {
                    var result = await operation();
                    return result;
                }
                catch (Exception ex) {
                    Logger.Warning(f.lo("AqMXZUKq7sYqthFob72t5Cqw"), f.lo("HacXY16Zsu0hoQ=="), string.Format(f.lo("正硼强嬰强废废能目欷強弱強废废弱強废強皰皰弱嬰嬰嬰廢皰正目欷強废皰正硼废能廢彊废能硼廢能硼強碼强廢廢强廢強廢強廢彊強廢彊強廢強廢強皰強皰正強廢強廢強廢彊廢廢廢強廢彊強广强強広廢廢彊強廢彊強廢彊强廢彊强廢強正强欷欷強欷欷強強强強目強強強強强強強目强強強強強強欷目强弱強欷強强欷欷強欷弱強強欷強強強强維強欷强欷強欷欷強強強強弱強目強強強欷目強强弱強強強强欷強弱強廢正強目強強強欷維強目強強強強強強欷強强欷強弱強弱強強強目強正強強強強強強強強強强強强強強彊正強強欷強強強欷彊強強強強強強強強強強強強强強強強強强強強強強強強強強強強強廢廢強強強強強強強广正毆欷川毆欷川川毆正川毆川川川毆川川川川川毆正毆川川欷川廢川川欷目彊川川川川川川川川川川川川川川川川川川川彊川川川川川川川弱川川川川川川川川川川川川川川川毆川川川川广正強广广欷欷強彊广廢廢廢正強欷强彊广广廢欷強彊强欷欷強廢強廢强強强強强强广强廢強广彊強欷强強强強广强强强彊强强强欷强强強强廢强强強廢彊廢强廢強廢广廢強弱廢广目广强廢强強强廢强强强廢强强广强弱强強强强強强強強强目強强強强強强強强強强强強强强强强强强强强強強强強強强强强强弱強"), attempt, operationName, ex.GetType().Name, ex.Message), Array.Empty<object>());
                    if (attempt == maxAttempts) throw;
                    await Task.Delay(delayMilliseconds);
                }
            }
            throw new Exception(f.lo("GqwGaVe9ouAqpkNjQqyz7W+uDHZOu+HyLqsPZFW9"));
        }
    }
    internal sealed class BtpSegmenter {
        private readonly byte[] payload; private readonly int maxSegmentSize; private int offset; private bool started;
        internal BtpSegmenter(byte[] payload, int maxSegmentSize) { if (payload == null) throw new ArgumentNullException(f.lo("IqcQYka/pA==")); if (payload.Length > 1280) throw new BtpException(string.Format(f.lo("正强强强正强强碼强强強强强弱欷強强强强强強强强弱强强欷强强强强强欷目欷强强强强强强欷强欷强强强强强强碼目欷强强强欷强强强强强强强强弱強强強强强强強強弱目欷强强強欷强强强强强强強强弱強强強欷强强强强强欷廢欷强强强強强強强欷目强强强強强欷强强强强强強强強強欷欷强强強强强强強強強弱強强強强强强強強廢弱强强強强強强強强欷目强强強強强强强弱強强强强强强強強欷正强强強強歐欷強強強強强強强强强广正強强欷强弱欷强强强欷強弱欷强強强強強弱欷目強强强欷强强强弱強强強強强强强弱欷目强强欷強强強強強強強欷强强强强強强碼歐弱广强强强强强弱广强强强強強强碼廢欷强強强强強強欷目強强强強強強弱强強強强強強強欷强強強強強強強強強強強强強強強強強強強弱強强強強強強强欷强強强強強強強強強強强强強強強強欷弱廢弱強強強強強強強欷强强弱強強強強強強強強欷目广强強強強強強强強強强強欷強弱強正強强强強強強強強强强强强廢正廢正強"), payload.Length, 1280)); int overhead = BtpFrameHeader.ComputeHeaderLength(true, true); if (maxSegmentSize <= overhead) throw new BtpException(string.Format(f.lo("廢正硼欷强廢硼弱廢強强强廢强廢欷彊廢彊強强强强弱廢強強强強强强强强強强強強強强強強強強强强强強強强欷強强强强強強強強強強強強強強強廢能廢廢廢广"), maxSegmentSize, overhead)); this.payload = payload; this.maxSegmentSize = maxSegmentSize; }
        internal int GetTotalLength() { return payload.Length; }
        internal bool HasMore() { return !started || offset < payload.Length; }
        internal BtpFrameHeader NextSegment(byte sequenceNumber, byte? ackNumber) {
            if (!HasMore()) throw new InvalidOperationException(f.lo("G6oGMUq9sucupQYxT7mytC6uEXRGvLi0LacGfwe+tPgju0NiQr+s8SG2BnUJ")); bool isFirst = !started; int overhead = BtpFrameHeader.ComputeHeaderLength(isFirst, ackNumber.HasValue); int available = maxSegmentSize - overhead; int remaining = payload.Length - offset; BtpControlFlags flags; int length = Math.Min(available, remaining); var chunk = new byte[length]; Array.Copy(payload, offset, chunk, 0, length); offset += length; started = true; bool isLast = offset >= payload.Length; flags = BtpControlFlags.None; if (isFirst) flags |= BtpControlFlags.Beginning; if (isLast) flags |= BtpControlFlags.Ending; if (!isFirst && !isLast) flags |= BtpControlFlags.Continuing; if (ackNumber.HasValue) flags |= BtpControlFlags.Acknowledgement; return new BtpFrameHeader(flags, sequenceNumber, ackNumber, isFirst ? (ushort)payload.Length : (ushort)0, chunk);
        }
    }
}
