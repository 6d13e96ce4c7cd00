/*
 * Declares a callback delegate whose object argument defaults to null.
 */
namespace pub.NORVIVIASocket
{
    public delegate void AutoSocketCallBack(object d=null);
}
