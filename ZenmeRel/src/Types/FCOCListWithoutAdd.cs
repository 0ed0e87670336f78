/*
 * A list whose own Add throws, hiding List<T>.Add; FillFromStdList appends whole lists, and calls
 * through List<T> still add.
 */
namespace ZenmeRel.Types
{
    public class FCOCListWithoutAdd<T> : List<T>
    {
        public FCOCListWithoutAdd()
        {
        }

        public void Add(T oItem)
        {
            throw new NotSupportedException("Direct value adding is not allowed.");
        }

        public void FillFromStdList(List<T> oList)
        {
            this.AddRange(oList);
        }
    }
}
