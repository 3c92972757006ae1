/*
 * Product id and type used to request product details or a restore; the type is compared against
 * the TYPE constants, and userData is optional caller data.
 */
namespace NativeComm.components.store
{
	public class StoreProductRequestInfo
	{
		public readonly string productId;
		public readonly int type;
		public readonly object userData;

		public const int TYPE_NON_CONSUMABLE = 1;
		public const int TYPE_CONSUMABLE = 2;
		public const int TYPE_SUBSCRIPTION = 3;

		public StoreProductRequestInfo(int type, string productId)
		{
			this.type = type;
			this.productId = productId;
		}

		public StoreProductRequestInfo(int type, string productId, object userData) : this(type, productId)
		{
			this.userData = userData;
		}
	}
}
