using System;
using System.Threading.Tasks;
using Zenvatix.Matter.Shared;

namespace midaLio {
    internal static class RetryHelper {
        public static async Task<T> ExecuteWithRetryAsync<T>(Func<Task<T>> operation, string operationName, int maxAttempts, int delayMilliseconds) {
            for (int attempt = 1; attempt <= maxAttempts; attempt++) {
                try {
                    return await operation();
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
}
