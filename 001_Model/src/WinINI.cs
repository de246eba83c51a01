using System.Collections.Generic;

namespace Model {
  internal class WinINI {
    /// <summary>
    /// Returns all the keys of a section in a windows ini file
    /// </summary>
    public static IEnumerable<string> GetKeys(string section) {
      // Starts at 32 chars and doubles (64, 128, …) until the whole key list fits.
      uint length = 0x20;

      for (; ; ) {
        var buffer = new char[length];
        // With a null key, every key name comes back \0-terminated, with the list ending in \0\0;
        // a result of length - 2 means truncation.
        var returnedLength = NativeMethods.GetProfileString(section, null, null, buffer, length);
        if (returnedLength == 0) {
          break; // If buffer is empty return empty list
        }
        else if (returnedLength == length - 2) {
          length *= 2; // Doubel length and retry
          continue;
        } else {
          for (int i = 0; i < returnedLength;) {
            int j = i;
            if (buffer[j++] == 0)
              break; // Empty string ends the list
            for (; j < returnedLength;) {
              if (buffer[j++] != 0)
                continue;
              // The length excludes the terminator; a key starting at i = 0 with its \0 at index 3
              // leaves j = 4 and gives a 3-char string.
              yield return new string(buffer, i, j - i - 1);
              i = j;
              break;
            }

            if (i != j) {
              break; // Something wrong, missing final terminating \0\0
            }
          }
          break;
        }
      }
    }
  }
}
