/*
 * Base class for the interop marshalers; _Needs_Context is a static flag that starts as true.
 */
namespace msclr
{
  namespace interop
  {

    internal class context_node_base
    {

      public context_node_base()
      {

      }
      public static bool _Needs_Context = true;

    };

  }
}
