/*
 * Root that numbers the nodes added anywhere beneath it 1, 2, 3 in creation order.
 */
namespace Explorer.Engine
{
	public class NameTreeRoot : NameTree
	{
        private int _idSeed;
        public NameTreeRoot()
        {
            Initialize();
        }

        protected override int CreateId()
        {
            return ++_idSeed;
        }
	}
}
