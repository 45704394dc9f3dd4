/*
 * Holds a storage pool's id, name and selected flag, copied from either REST structure; the
 * StoragePool form leaves IsSelected false.
 */
namespace com.garmevan.console.guiutil
{
	public class StoragePool
	{
		public StoragePool() { }

		public StoragePool(REST.Structs.StoragePool pool)
		{
			Id = pool.Id;
			Name = pool.Name;
		}

		public StoragePool(REST.Structs.StoragePoolAvailable pool)
		{
			Id = pool.Id;
			Name = pool.Name;
			IsSelected = pool.Selected;
		}

		public int Id { get; set; }

		public string Name { get; set; }

		public bool IsSelected { get; set; }
	}
}
