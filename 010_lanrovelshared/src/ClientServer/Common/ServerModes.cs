/*
 * Names four of the mode strings that ServerConfigMode.FromMode resolves.
 */
namespace lanrovel.shared.ClientServer.Common {
   public static class ServerModes {
      public static readonly string Local = "local";
      public static readonly string Phm = "phm";
      public static readonly string Production = "production";
      public static readonly string Aws = "aws";
   }
}
