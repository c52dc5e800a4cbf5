/*
 * Defines integer kind constants: Any as 0, Chop as 1, Mining as 2.
 */
namespace RecipeGate
{
    public static class Kind
    {
        public const int Any = 0;
        public const int Chop = 1;
        public const int Mining = 2;
    }
}
