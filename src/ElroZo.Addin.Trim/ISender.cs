/*
 * Defines a one-method contract whose three arguments are all untyped objects.
 */
namespace ElroZo.Addin.Trim
{
    public interface ISender
    {
        /// <summary>
        /// The compiler checks no argument types here.
        /// </summary>
        void Send(object dbId, object field, object ids);
    }
}
