/*
 * Registers MockController in a Unity container together with a named factory delegate that
 * resolves it with "ip" and "port" parameter overrides. The factory is then used to seed two mock
 * controllers into the given dictionary under "ip:port" keys, the second with changed serial and
 * display IDs. The container is returned so registrations can be chained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity;
using Unity.Injection;
using Unity.Resolution;

namespace welveTo
{
    public class MockContainer
    {
        public static UnityContainer RegisterMockController(UnityContainer container, ConcurrentDictionary<string, IController> controllerDict)
        {
            // The factory is registered under its own name, so it does not replace an unnamed Func
            // registration used elsewhere.
            container.RegisterType<IController, MockController>("MockController")
            .RegisterType<Func<string, int, IController>>("MockControllerFactory", new InjectionFactory(
                c => new Func<string, int, IController>((x, y) => c.Resolve<IController>("MockController",
                    new ParameterOverride("ip", x), new ParameterOverride("port", y))
                    )));

            // test seed
            var mockFactory = container.Resolve<Func<string, int, IController>>("MockControllerFactory");
            MockController mock = (MockController)mockFactory("192.168.1.231", 1234);
            controllerDict.TryAdd("192.168.1.231:1234", mock);
            mock = (MockController)mockFactory("192.168.1.231", 2233);
            // Both seeded controllers share an IP and differ by port, giving distinct keys.
            mock.ChangeSerialId(22334);
            mock.ChangeDisplayId("World");
            controllerDict.TryAdd("192.168.1.231:2233", mock);
            return container;
        }

    }
}
