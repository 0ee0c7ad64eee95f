/*
 * Adapts a dynamically typed COM selection list to ISelectionList. A null list counts as zero and
 * yields null, and each item found is wrapped in a new ItemWrapper.
 */
using ObvaVo.API.Interfaces;

namespace ObvaVo.API.Implementation
{
    internal class SelectionListWrapper : ISelectionList
    {
        private readonly dynamic _comObject;

        public SelectionListWrapper(object comObject)
        {
            _comObject = comObject;
        }

        public int Count()
        {
            return _comObject?.Count() ?? 0;
        }

        public IItem GetItem(int index)
        {
            var item = _comObject?.GetItem(index);
            return item != null ? new ItemWrapper(item) : null;
        }
    }
}
