/*
 * consolePrint defaults loglevel to 2; the other method also takes caller member, file, line and
 * player name.
 */
using lanrovel.plugins.models;

namespace lanrovel.plugins.interfaces;

public interface ISystemUtils
{
  void consolePrint(string output, int loglevel = 2);
  void LogConsolePrintWithCaller(string output, int loglevel, string memberName, string filePath, int lineNumber, string playerName);
}
