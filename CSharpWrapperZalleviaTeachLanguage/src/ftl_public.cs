namespace CSharpWrapperZalleviaTeachLanguage
{
    public class ftl_public
    {
        /// <summary>
        /// Direction of a signature's argument; the order follows the native values.
        /// </summary>
        public enum ArgumentDirection
        {
            FTL_ARGUMENT_DIRECTION_IN,
            FTL_ARGUMENT_DIRECTION_IN_OUT,
            FTL_ARGUMENT_DIRECTION_OUT,
        }
    }
}
