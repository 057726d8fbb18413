/*
 * Names two registry hives: the current user's and the local machine's.
 */
namespace Common
{
    enum Hive
    {
        HKCU,
        HKLM
    }
}
