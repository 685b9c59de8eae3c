/*
 * Pairs a forwarded flag with an exit code; BecamePrimary is false, 0.
 */
namespace DalsaTec.Gaea.SwarmHost
{
   internal readonly record struct ForwardResult(bool Forwarded, int ExitCode)
   {
      public static ForwardResult BecamePrimary => new(false, 0);
   }
}
