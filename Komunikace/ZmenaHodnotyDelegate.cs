/*
 * Declares a delegate type for methods taking no arguments and returning nothing.
 */
namespace Komunikace
{
    public delegate void ZmenaHodnotyDelegate();
}
