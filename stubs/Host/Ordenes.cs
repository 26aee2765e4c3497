// Stand-in de la plataforma MAUI del teléfono: la pantalla como texto y lo que la persona hace en
// ella (escribir, tocar, elegir, la cámara, el menú, el botón atrás, las alertas).
using System.Reflection;
using Camera.MAUI;

namespace Host;

static class Ordenes
{
    static Window Ventana => Programa.Ventana;

    public static string Ejecutar(string orden, string resto)
    {
        if (Ventana == null) return "error: la app aún no arranca";
        var (nombre, texto) = Programa.Partir(resto);
        switch (orden)
        {
            case "pantalla": Mostrar(); return null;
            case "escribir": return Escribir(nombre, texto);
            case "tocar": return Tocar(resto);
            case "presionar": return ConBoton(nombre, b => b.SendPressed());
            case "soltar": return ConBoton(nombre, b => b.SendReleased());
            case "elegir": return Elegir(nombre, texto);
            case "seleccionar": return Seleccionar(resto);
            case "abrir": return Abrir(resto);
            case "atras": return Atras();
            case "camara": return Camara(resto);
            case "responder": return Alertas.Responder(resto);
            case "salir": Environment.Exit(0); return null;
            default: return $"error: orden desconocida '{orden}'";
        }
    }

    // La página que la persona ve: el modal de encima, si no la página actual del Shell, si no la
    // página de la ventana.
    static Page Visible()
    {
        var modales = Ventana.Navigation.ModalStack;
        if (modales.Count > 0) return modales[^1];
        return Ventana.Page is Shell shell ? shell.CurrentPage : Ventana.Page;
    }

    // Los elementos visibles de la página en el orden del árbol visual, con su x:Name.
    static List<(Element elemento, string nombre)> Elementos(Page pagina)
    {
        var nombres = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        for (var t = pagina.GetType(); t != null && t != typeof(ContentPage); t = t.BaseType)
            foreach (var campo in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (campo.GetValue(pagina) is Element e) nombres.TryAdd(e, campo.Name);
        return pagina == null ? new() : Todos(pagina).Select(e => (e, nombres.TryGetValue(e, out var n) ? n : e.StyleId)).ToList();
    }

    static string Limpio(string texto) =>
        string.Join(" ", (texto ?? "").Split('\n', '\r').Select(l => l.Trim()).Where(l => l.Length > 0));

    static void Mostrar()
    {
        var pagina = Visible();
        var shell = Ventana.Page as Shell;
        var sufijo = shell != null && Ventana.Navigation.ModalStack.Count == 0
            ? $" (Shell: {shell.CurrentItem?.CurrentItem?.CurrentItem?.Title})" : "";
        Programa.Escribir($"[Página] {pagina?.GetType().Name ?? "-"}{sufijo}");
        foreach (var (e, nombre) in Elementos(pagina))
            foreach (var linea in Lineas(e, nombre == null ? "" : " " + nombre))
                Programa.Escribir(linea);
        if (sufijo != "")
        {
            Programa.Escribir("[Menú] cabecera: " + Textos(shell.FlyoutHeader as Element));
            Programa.Escribir("[Menú] pie: " + Textos(shell.FlyoutFooter as Element));
            Programa.Escribir("[Menú] ítems: " + string.Join(" | ", ItemsDelMenu(shell).Select(i => i.titulo)));
        }
        if (Alertas.Describir() is string alerta) Programa.Escribir(alerta);
    }

    static IEnumerable<string> Lineas(Element e, string n)
    {
        switch (e)
        {
            case Label l when Limpio(l.Text).Length > 0:
                yield return "Label: " + Limpio(l.Text);
                break;
            case Entry en:
                yield return $"Entry{n}: " + (string.IsNullOrEmpty(en.Text) ? $"[{Limpio(en.Placeholder)}]"
                    : en.IsPassword ? "(oculta) " + new string('•', en.Text.Length) : en.Text);
                break;
            case Editor ed:
                yield return $"Editor{n}: " + (string.IsNullOrEmpty(ed.Text) ? $"[{Limpio(ed.Placeholder)}]" : Limpio(ed.Text));
                break;
            case Button b:
                yield return $"Button{n}: {b.Text} [{(b.IsEnabled ? "activo" : "inactivo")}]";
                break;
            case ImageButton ib:
                yield return $"ImageButton{n}: {(ib.Source as FileImageSource)?.File}";
                break;
            case Picker p:
                var elegido = p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "-";
                yield return $"Picker{n}: {p.Title} [{string.Join(" | ", p.Items)}] elegido: {elegido}";
                break;
            case CameraView c:
                yield return $"CameraView{n}: {(c.Encendida ? "encendida" : "apagada")}";
                break;
            case ItemsView iv:
                foreach (var (_, textos, marcado) in Items(iv))
                    yield return $"Ítem: [{(marcado ? "x" : " ")}] {textos}";
                break;
        }
    }

    // Cada ítem se dibuja con la plantilla de la lista y el ítem como BindingContext.
    static IEnumerable<(object item, string textos, bool marcado)> Items(ItemsView lista)
    {
        foreach (var item in lista.ItemsSource ?? Array.Empty<object>())
        {
            var plantilla = lista.ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, lista) : lista.ItemTemplate;
            if (plantilla?.CreateContent() is not View vista)
            {
                yield return (item, item?.ToString(), false);
                continue;
            }
            vista.BindingContext = item;
            var hijos = Todos(vista).ToList();
            yield return (item, string.Join(" ", hijos.OfType<Label>().Select(l => Limpio(l.Text)).Where(t => t.Length > 0)),
                hijos.OfType<CheckBox>().Any(c => c.IsChecked));
        }
    }

    // Los elementos visibles bajo e; los ítems de una lista los da Items.
    static IEnumerable<Element> Todos(Element e)
    {
        if (e is VisualElement v && !v.IsVisible) yield break;
        yield return e;
        if (e is ItemsView) yield break;
        foreach (var hijo in ((IVisualTreeElement)e).GetVisualChildren())
            if (hijo is Element h)
                foreach (var x in Todos(h)) yield return x;
    }

    static string Textos(Element vista) =>
        vista == null ? "" : string.Join(" ", Todos(vista).OfType<Label>().Select(l => Limpio(l.Text)).Where(t => t.Length > 0));

    // Las pestañas del ítem actual y lo visible del menú lateral (ítems y MenuItems).
    static List<(string titulo, Element elemento)> ItemsDelMenu(Shell shell)
    {
        var lista = new List<(string, Element)>();
        foreach (var seccion in shell.CurrentItem?.Items ?? Enumerable.Empty<ShellSection>())
            if (seccion.IsVisible) lista.Add((seccion.Title, seccion));
        foreach (var grupo in ((IShellController)shell).GenerateFlyoutGrouping())
            foreach (var e in grupo)
                lista.Add((e is MenuItem m ? m.Text : (e as BaseShellItem)?.Title, e));
        return lista;
    }

    // Un elemento visible de la pantalla por su x:Name (o por el texto que da texto()); sin nombre,
    // el primero del tipo.
    static T Buscar<T>(string que, string nombre, Func<T, string> texto = null, bool activo = false) where T : VisualElement
    {
        var (e, _) = Elementos(Visible()).FirstOrDefault(x => x.elemento is T t
            && (nombre == null || x.nombre == nombre || (texto != null && texto(t) == nombre)));
        if (e == null) throw new Falta($"error: no hay {que}{(nombre == null ? "" : $" '{nombre}'")} visible en la pantalla");
        if (activo && !((VisualElement)e).IsEnabled) throw new Falta($"error: '{nombre}' está inactivo");
        return (T)e;
    }

    class Falta : Exception
    {
        public Falta(string mensaje) : base(mensaje) { }
    }

    static string Intentar(Action accion)
    {
        try { accion(); return null; }
        catch (Falta f) { return f.Message; }
    }

    static string Escribir(string nombre, string texto) => Intentar(() =>
    {
        var campo = Buscar<InputView>("Entry ni Editor", nombre, null, true);
        if (campo is not (Entry or Editor)) throw new Falta($"error: '{nombre}' no es Entry ni Editor");
        campo.Text = texto;
    });

    static string Tocar(string nombre) => Intentar(() =>
    {
        // A tap is imitated by calling the button controller's pressed, released and clicked in
        // turn, with no touch input from a platform.
        var b = Boton(nombre);
        b.SendPressed();
        b.SendReleased();
        b.SendClicked();
    });

    static string ConBoton(string nombre, Action<IButtonController> accion) => Intentar(() =>
    {
        accion(Boton(nombre));
    });

    static IButtonController Boton(string nombre) =>
        Buscar<View>("botón", nombre, v => (v as Button)?.Text, true) as IButtonController
            ?? throw new Falta($"error: '{nombre}' no es un botón");

    static string Elegir(string nombre, string item) => Intentar(() =>
    {
        var picker = Buscar<Picker>("Picker", nombre, null, true);
        var i = picker.Items.IndexOf(item);
        if (i < 0) throw new Falta($"error: '{nombre}' no tiene '{item}'");
        picker.SelectedIndex = i;
    });

    static string Seleccionar(string texto) => Intentar(() =>
    {
        var lista = Buscar<SelectableItemsView>("lista", null);
        var elegido = Items(lista).FirstOrDefault(i => i.textos.Contains(texto));
        if (elegido.textos == null) throw new Falta($"error: ningún ítem de la lista contiene '{texto}'");
        lista.SelectedItem = elegido.item;
    });

    static string Camara(string texto) => Intentar(() => Buscar<CameraView>("CameraView", null).MostrarEtiqueta(texto));

    static string Abrir(string titulo)
    {
        if (Ventana.Page is not Shell shell || Ventana.Navigation.ModalStack.Count > 0)
            return "error: no hay menú del Shell en la pantalla";
        var (_, elemento) = ItemsDelMenu(shell).FirstOrDefault(i => i.titulo == titulo);
        if (elemento is ShellSection seccion)
            ((IShellItemController)shell.CurrentItem).ProposeSection(seccion);
        else if (elemento != null)
            Observar(((IShellController)shell).OnFlyoutItemSelectedAsync(elemento));
        else
            return $"error: el menú no tiene '{titulo}'";
        return null;
    }

    // Botón atrás del teléfono: cierra la alerta abierta con su botón de cancelar (como el diálogo de
    // Android); si no, lo atiende la página visible y, si ésta no lo hace, se cierra el modal de encima.
    static string Atras()
    {
        if (Alertas.Abierta != null) return Alertas.Responder(Alertas.Abierta.Cancel);
        var pagina = Visible();
        if (pagina?.SendBackButtonPressed() != true && Ventana.Navigation.ModalStack.Count > 0)
            Observar(Ventana.Navigation.PopModalAsync());
        return null;
    }

    static void Observar(Task tarea) => tarea.ContinueWith(t => Programa.Escribir("excepción: " + t.Exception.GetBaseException().Message),
        TaskContinuationOptions.OnlyOnFaulted);
}
