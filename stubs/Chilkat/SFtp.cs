// Stand-in for Chilkat's SFtp (the licensed Chilkat .NET library can't be had here): only the licence check, which no key passes.
namespace Chilkat
{
    public class SFtp
    {
        public bool UnlockComponent(string unlockCode)
        {
            return false;
        }
    }
}
