internal sealed class Fnv1aHasher
{
  /// <summary>
  /// Hashes whole UTF-16 chars, not bytes; null gives 0, and the product wraps modulo 2^32.
  /// </summary>
  internal static uint ComputeStringHash(string s)
  {
    uint num = 0;
    if (s != null)
    {
      num = 2166136261U;
      for (int index = 0; index < s.Length; ++index)
        num = (s[index] ^ num) * 16777619U;
    }
    return num;
  }
}
