public class GUIDUnion { }
public class GalaxyMapUIController { }
public class DataTable<T> { }
public class FlyJetpack { }
public class GameSessionManager { }
public class CompositeSpacePlatform { }
