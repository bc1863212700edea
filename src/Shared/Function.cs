namespace Telrovik.Shared
{
	/// <summary>
	/// A function of the application a person can be allowed to use, identified by its name.
	/// </summary>
	public sealed class Function
	{
		public Function(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public override bool Equals(object obj) => obj is Function other && other.Name == Name;

		public override int GetHashCode() => Name.GetHashCode();

		public override string ToString() => Name;
	}
}
