namespace midaLio {
  internal static partial class ErrorThrower {
    internal static void ThrowForCode(midaLio.DataPacket packet) {
      var code=(ErrorThrower.FailureCode)packet.Data[0];
      while (code!=ErrorThrower.FailureCode.None) {
        switch (code) {
          case ErrorThrower.FailureCode.InvalidHeader: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.InvalidFormat: throw new System.ArgumentException(midaLio.StringCipher.Decode("Nz5oDyTard8ef0AWNdboxQU2YgI1263cGCtpQzXW6IswL3EPJJ7Z/V1/VQsoza3GGDhpF2Hc6IsSPnQQJNqtyQh/dQsknuTFASp1QzHf/tgGMHMHYdzowh84IQov3eLZAzpiF28="));
  case ErrorThrower.FailureCode.InvalidLength: throw new System.ArgumentException(midaLio.StringCipher.Decode("JTBuQyzf49JROWAKLdvpiwE+aBEo0OqLECt1BizO+dhRN2AVJJ7iyBIqcwYlkq3cEDZ1Ci/Zrc0eLSEXKdutyB4qbxcl0frFUStuQyfX48ICNyEMM57/zhMwbhco0OqLMC9xDySe2f1RKGgPLZ7/zgIwbRUknvnDGCwhCjLN+M5f"));
  case ErrorThrower.FailureCode.InvalidChecksum: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.UnsupportedVersion: throw new System.ArgumentException(midaLio.StringCipher.Decode("JTBuQyzf49JROWAKLdvpixArdQYszvnYUStuQzHf5NlRKGgXKZ75wxR/QBMx0uiLJQkhFCjK5YsFN2gQYdPsyBk2bwZh1uzdFH9uACLL/84VcyEFIN35xAMmIREkzfnEAzohDCeezNsBM2RDFeit3BgzbUMy0eHdFH9oEDLL6IU="));
  case ErrorThrower.FailureCode.InvalidValue: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
  case ErrorThrower.FailureCode.Unexpected: throw new System.ArgumentException(midaLio.StringCipher.Decode(""));
          }
        }
      }
    }
  }
