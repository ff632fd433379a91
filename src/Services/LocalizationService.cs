/*
 * Translates the application's user-visible strings between Russian and English, with Russian
 * texts as the table keys. SetLanguage stores the current direction in one shared static field. T
 * does exact whole-string lookups in Map, and F adds substring replacement from Fragments plus
 * whole-phrase replacement from Map for messages built at run time. Show sends message boxes
 * through these, while ApplyAllWindows, ApplyWindow and ApplyElement walk WPF trees and rewrite
 * literal texts in place, leaving bound properties alone. Callers set the language first and then
 * reapply open windows, since nothing here reacts to a language change on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace GameMonitor.Services;

/// <summary>
/// All state is static, so the chosen language and the lookup tables are shared by every window and
/// caller in the process. The tables are built once by the field initializers at the end of the
/// class, which run in declaration order the first time the type is used.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Language codes. Russian is also the fallback, because NormalizeLanguage turns every value
    /// other than a case-insensitive "en" into it. Since _language is only ever set to Russian or
    /// to a normalized value, Language is always one of these two constants.
    /// </summary>
    public const string Russian = "ru";
    public const string English = "en";

    /// <summary>
    /// Read-only views of the stored code. IsEnglish picks the direction for T and F and is read
    /// again on each call, so a change takes effect for the next lookup with no cache to clear.
    /// </summary>
    public static string Language => _language;
    public static bool IsEnglish => _language == English;

    /// <summary>
    /// Only stores the normalized code. Texts already written into open windows keep their old
    /// language until ApplyAllWindows or ApplyWindow runs again. That pass converts them through F
    /// in the new direction, so this call has to come first and the reapply afterwards.
    /// </summary>
    public static void SetLanguage(string language)
    {
        _language = NormalizeLanguage(language);
    }

    /// <summary>
    /// Matches "en" ignoring case, so "EN" or "En" select English. Null, empty, "ru" and any
    /// unknown code such as "de" all fall back to Russian, and no input throws.
    /// </summary>
    public static string NormalizeLanguage(string language)
    {
        return string.Equals(language, English, StringComparison.OrdinalIgnoreCase)
            ? English
            : Russian;
    }

    /// <summary>
    /// Exact whole-string translation. In English mode a Russian key is swapped for its Map value,
    /// and in Russian mode an English Map value is swapped back for its key. Anything not found is
    /// returned unchanged, so the call does nothing for text already in the target language or text
    /// absent from the table, such as a character name.
    /// </summary>
    public static string T(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null becomes an empty string, so callers can assign the result to UI properties
            // without a null check. An empty input is returned as it is.
            return value ?? "";
        }

        if (IsEnglish)
        {
            // Direct ordinal dictionary lookup: "Сохранить" gives "Save", while "сохранить" with a
            // lower-case first letter has no key and comes back untouched.
            return Map.TryGetValue(value, out var english) ? english : value;
        }

        // The reverse direction has no index, so every Map pair is scanned and the first whose
        // English value matches exactly wins. When several keys share one value, as "Выполняется"
        // and "Запущен" both map to "Running", the key returned is whichever the dictionary
        // enumerates first. The scan costs one comparison per table entry on each call.
        foreach (var pair in Map)
        {
            if (string.Equals(value, pair.Value, StringComparison.Ordinal))
            {
                return pair.Key;
            }
        }
        // No English value matched. This is also the normal result for Russian text passed in
        // while Russian is selected.
        return value;
    }

    /// <summary>
    /// Turns a stored indicator type code into a display label in the current language. The code is
    /// lower-cased with the invariant culture, so "BAR" and "bar" both give the Russian bar label,
    /// and in English mode T turns that into "Bar".
    /// </summary>
    internal static string IndicatorType(string type)
    {
        // Null skips ToLowerInvariant and, like any unrecognized code, lands on the default arm,
        // so the result is never null. Every arm is a Map key, which is why T can translate each
        // one.
        var canonical = type?.ToLowerInvariant() switch
        {
            "bar" => "Полоска",
            "color_trigger" => "Цветовой сигнал",
            "image_trigger" => "Поиск изображения",
            _ => "Неизвестный тип"
        };
        return T(canonical);
    }

    /// <summary>
    /// Translation for text that may be a whole key or may mix translatable pieces with run-time
    /// values. An exact T match wins. Otherwise Fragments are replaced anywhere in the text, and
    /// Map entries are replaced where they stand as whole phrases. Each call scans the string once
    /// per fragment and once per Map entry, so it costs far more than T.
    /// </summary>
    public static string F(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value ?? "";
        }

        // If T changed the value, the input was a complete key or value and no partial rewriting
        // is needed. An unchanged result does not mean nothing is translatable, because keys or
        // fragments may still sit inside the text.
        var exact = T(value);
        if (!string.Equals(exact, value, StringComparison.Ordinal))
        {
            return exact;
        }

        // The result is rewritten step by step, and each replacement sees the output of the
        // earlier ones, so the order of the two loops below matters.
        var result = value;
        if (IsEnglish)
        {
            // Fragments go first, longest Russian text first. They replace every occurrence
            // without boundary checks and carry their own spacing, so "Персонаж успешно сохранён:
            // " plus a name becomes "Character saved successfully: " plus the same name. If the
            // Map pass ran first, the whole-word key "Персонаж" would already have turned that
            // prefix into "Character успешно сохранён: ", and the fragment could no longer match.
            foreach (var pair in RuFragments)
            {
                result = result.Replace(pair.Russian, pair.English, StringComparison.Ordinal);
            }
            // Map keys then replace the remaining whole phrases, longest first. A key embedded in
            // a longer message still converts. For example, "Не удалось сохранить персонажа.\n\n"
            // followed by exception text matches its key at position 0 and ends in a newline, so
            // both boundary checks pass, the English sentence replaces it, and the appended detail
            // stays.
            foreach (var pair in RuMap)
            {
                result = ReplaceWholePhrase(result, pair.Key, pair.Value);
            }
        }
        else
        {
            // Russian mode mirrors the English path. English fragments, longest English text
            // first, are turned back into their Russian text wherever they occur, so a message
            // converted in English mode is restored when an open window is reapplied after
            // switching back.
            foreach (var pair in EnFragments)
            {
                result = result.Replace(pair.English, pair.Russian, StringComparison.Ordinal);
            }
            // Whole-phrase reverse pass, longest English value first, so "Cancel check" becomes
            // "Отменить проверку" before "Cancel" could turn its first word into "Отмена". The
            // guard below checks the whole result: if any Russian fragment containing the value
            // occurs anywhere, that value is left alone everywhere in the string. Values that
            // occur in no fragment get an empty lookup group, so Any is false and they are always
            // replaced.
            foreach (var pair in EnMap)
            {
                // A value that stands inside Russian text already there, such as "Windows:" in
                // "Автозапуск Windows: ", is not English to take back.
                if (!RuFragmentsByEnglish[pair.Value].Any(russian => result.Contains(russian, StringComparison.Ordinal)))
                    result = ReplaceWholePhrase(result, pair.Value, pair.Key);
            }
        }
        // Text with nothing to convert, such as a name or text already in the target language,
        // comes back equal to the input. ApplyElement relies on that equality to skip writing.
        return result;
    }

    /// <summary>
    /// Unicode letters and digits count, so both Cyrillic and Latin words are kept from partial
    /// replacement. Underscore counts too, so a key is not replaced inside a token joined by
    /// underscores.
    /// </summary>
    private static bool IsIdentifierChar(char value)
    {
        return char.IsLetterOrDigit(value) || value == '_';
    }

    /// <summary>
    /// Replaces each occurrence of a phrase that is not glued to a neighbouring letter, digit or
    /// underscore, scanning left to right without overlaps. The boundary test applies only on a
    /// side where the phrase itself starts or ends with such a character. So "Проверка:" needs a
    /// clean left edge but may be followed directly by anything after its colon.
    /// </summary>
    private static string ReplaceWholePhrase(string input, string from, string to)
    {
        // An empty phrase would match at every index, and the search would never advance. A phrase
        // equal to its replacement, such as "Telegram", would change nothing. Both cases return
        // the input at once.
        if (from.Length == 0 || string.Equals(from, to, StringComparison.Ordinal))
        {
            return input;
        }

        var index = input.IndexOf(from, StringComparison.Ordinal);
        // No occurrence at all, so the method returns before allocating anything. This is the
        // usual case for most of the several hundred Map entries that F tries on each string.
        if (index < 0)
        {
            return input;
        }

        // The builder is created only at the first accepted match. copyFrom marks the start of the
        // input that has not yet been copied.
        System.Text.StringBuilder? builder = null;
        var copyFrom = 0;
        do
        {
            var end = index + from.Length;
            // Example: for "да" in "когда", the match starts after "г", a letter, so leftOk is
            // false and the word stays intact. For "да" after a space, the left edge is clean and
            // the occurrence is a candidate.
            var leftOk = !IsIdentifierChar(from[0]) || index == 0 || !IsIdentifierChar(input[index - 1]);
            // Same test on the right: "Порог" is not replaced inside "Порогом", because the letter
            // after the match fails it. "Порог" followed by a space, a colon or the end of the
            // string passes.
            var rightOk = !IsIdentifierChar(from[^1]) || end == input.Length || !IsIdentifierChar(input[end]);
            if (leftOk && rightOk)
            {
                builder ??= new System.Text.StringBuilder(input.Length);
                // Copies the untouched text between the previous accepted match and this one, then
                // the replacement.
                builder.Append(input, copyFrom, index - copyFrom);
                builder.Append(to);
                copyFrom = end;
            }
            // The next search starts at end even when this occurrence was rejected. Matches
            // therefore never overlap, and the text inside a rejected occurrence is not searched
            // again.
            index = input.IndexOf(from, end, StringComparison.Ordinal);
        } while (index >= 0);

        // Occurrences were found, but every one failed the boundary checks.
        if (builder is null)
        {
            return input;
        }
        // Appends the tail after the last accepted match.
        builder.Append(input, copyFrom, input.Length - copyFrom);
        return builder.ToString();
    }

    /// <summary>
    /// Compares a stored or typed value with a Russian key in both languages, ignoring case and
    /// whatever language is selected. Example: "image detection" against "Поиск изображения" is
    /// true through the Map value "Image Detection". A null or empty value is always false. Once
    /// the value is non-empty, russian must not be null, because it is then used as a dictionary
    /// key and dictionaries reject null keys.
    /// </summary>
    public static bool Equivalent(string value, string russian)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        if (string.Equals(value, russian, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // If russian is not a Map key, only the direct case-insensitive comparison above counts.
        return Map.TryGetValue(russian, out var english)
            && string.Equals(value, english, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Message box wrapper that translates on the way out, so callers pass Russian text whatever
    /// language is selected.
    /// </summary>
    public static MessageBoxResult Show(
        string message,
        string title = "Game Monitor",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None)
    {
        // The message goes through F, so a Russian key followed by appended details still has its
        // known parts converted. The title goes only through T, so it must be an exact key. The
        // default "Game Monitor" has no entry and is shown unchanged in both languages.
        return MessageBox.Show(F(message), T(title), buttons, image);
    }

    /// <summary>
    /// Reapplies the current language to every window the application has open, after SetLanguage.
    /// It does nothing when no WPF Application object exists. It must run on the UI thread, because
    /// the walk reads and writes element properties.
    /// </summary>
    public static void ApplyAllWindows()
    {
        if (Application.Current is not { } app)
        {
            return;
        }
        foreach (Window window in app.Windows)
        {
            ApplyWindow(window);
        }
    }

    /// <summary>
    /// Converts one window and everything reachable through its logical and visual trees. A null
    /// window is ignored.
    /// </summary>
    public static void ApplyWindow(Window? window)
    {
        if (window is null)
        {
            return;
        }
        // Immediate pass for the elements that already exist.
        ApplyTree(window);
        if (!window.IsLoaded)
        {
            // The handler variable must exist before the lambda that removes it, so it is first
            // set to null! and then assigned. Inside the lambda it refers to itself and
            // unsubscribes on the first Loaded, so the deferred pass runs once per ApplyWindow
            // call even if Loaded fires again later.
            RoutedEventHandler loaded = null!;
            loaded = (_, _) =>
            {
                window.Loaded -= loaded;
                // Second pass after loading, once templates have been applied and generated
                // elements such as list items exist.
                ApplyTree(window);
            };
            window.Loaded += loaded;
        }
        else
        {
            // For a window already loaded, the second pass is queued at Loaded priority. The
            // dispatcher runs that after pending data-binding and render work of higher priority,
            // so elements created by that work are covered too. BeginInvoke returns at once, and
            // the pass runs later on the window's own thread.
            window.Dispatcher.BeginInvoke(() => ApplyTree(window),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Each pass gets a fresh visited set, so calling it again, for example after a language
    /// switch, revisits every element.
    /// </summary>
    private static void ApplyTree(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        ApplyRecursive(root, visited);
    }

    /// <summary>
    /// Depth-first walk. Each element is converted before its children, which are reached first
    /// through the logical tree and then through the visual tree. The two trees share many nodes,
    /// and visited ensures each node is converted once per pass and that links between the two
    /// trees cannot loop forever.
    /// </summary>
    private static void ApplyRecursive(DependencyObject element, HashSet<DependencyObject> visited)
    {
        // The same element is often both a logical and a visual child of its parent, so the second
        // arrival stops here.
        if (!visited.Add(element))
        {
            return;
        }

        ApplyElement(element);
        try
        {
            // Logical children can include non-element values such as a plain string Content.
            // Those are skipped here and handled by their owner in ApplyElement.
            foreach (var child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject dependency)
                {
                    ApplyRecursive(dependency, visited);
                }
            }
        }
        catch
        {
            // Некоторые WPF-объекты не поддерживают логический обход — визуальное дерево всё равно обрабатывается.
        }

        try
        {
            // VisualTreeHelper accepts only Visual and Visual3D objects and throws for others,
            // such as content elements reached through the logical tree. The empty catch ends the
            // visual step for that one element and lets the walk go on elsewhere.
            var count = VisualTreeHelper.GetChildrenCount(element);
            for (var i = 0; i < count; i++)
            {
                ApplyRecursive(VisualTreeHelper.GetChild(element, i), visited);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// True only when the property holds neither a binding nor another expression, such as a
    /// dynamic resource reference. Writing a local value over either would replace it, so bound or
    /// resource-driven text is never converted here.
    /// </summary>
    private static bool CanLocalize(DependencyObject element, DependencyProperty property)
    {
        return !BindingOperations.IsDataBound(element, property)
            && !DependencyPropertyHelper.GetValueSource(element, property).IsExpression;
    }

    /// <summary>
    /// Converts the literal texts of one element: window title, TextBlock text, string Content or
    /// Header, string tooltips and GridView column headers. The checks are separate ifs, not
    /// else-ifs, because one element can match several, such as a tab item with both a string
    /// header and a string tooltip. Only string values are touched, and element content is reached
    /// by the tree walk instead. A null element is ignored.
    /// </summary>
    public static void ApplyElement(DependencyObject element)
    {
        if (element is null)
        {
            return;
        }

        if (element is Window window && CanLocalize(window, Window.TitleProperty))
        {
            var title = F(window.Title);
            // The value is written only if F changed it. Text that needs no conversion keeps its
            // original value source, such as a style setter or a default, instead of gaining a
            // local value, and no property change is raised without need.
            if (!string.Equals(title, window.Title, StringComparison.Ordinal))
            {
                window.Title = title;
            }
        }

        // Empty text is skipped before the binding check, since F would return it unchanged
        // anyway.
        if (element is TextBlock text
            && !string.IsNullOrEmpty(text.Text)
            && CanLocalize(text, TextBlock.TextProperty))
        {
            var translated = F(text.Text);
            if (!string.Equals(translated, text.Text, StringComparison.Ordinal))
            {
                text.Text = translated;
            }
        }
        // Covers buttons, labels, check boxes and similar controls whose Content is a plain
        // string. Content that is an element fails the pattern and is left to the tree walk.
        if (element is ContentControl content
            && content.Content is string contentText
            && CanLocalize(content, ContentControl.ContentProperty))
        {
            var translated = F(contentText);
            if (!string.Equals(translated, contentText, StringComparison.Ordinal))
            {
                content.Content = translated;
            }
        }
        // Group boxes, expanders and similar controls with a string Header.
        if (element is HeaderedContentControl headered
            && headered.Header is string headerText
            && CanLocalize(headered, HeaderedContentControl.HeaderProperty))
        {
            var translated = F(headerText);
            if (!string.Equals(translated, headerText, StringComparison.Ordinal))
            {
                headered.Header = translated;
            }
        }
        // Menu items and tree view items are HeaderedItemsControls. Their string Header is
        // converted here, while their child items are reached through the tree walk.
        if (element is HeaderedItemsControl itemsHeader
            && itemsHeader.Header is string itemsHeaderText
            && CanLocalize(itemsHeader, HeaderedItemsControl.HeaderProperty))
        {
            var translated = F(itemsHeaderText);
            if (!string.Equals(translated, itemsHeaderText, StringComparison.Ordinal))
            {
                itemsHeader.Header = translated;
            }
        }
        // A ComboBoxItem is also a ContentControl, so the check above has usually converted its
        // content already. In that case F returns the converted text unchanged, and nothing is
        // written a second time.
        if (element is ComboBoxItem combo
            && combo.Content is string comboText
            && CanLocalize(combo, ContentControl.ContentProperty))
        {
            var translated = F(comboText);
            if (!string.Equals(translated, comboText, StringComparison.Ordinal))
            {
                combo.Content = translated;
            }
        }
        // Tab items with a string Header; the result is written only when F produces a different
        // text.
        if (element is TabItem tab
            && tab.Header is string tabText
            && CanLocalize(tab, HeaderedContentControl.HeaderProperty))
        {
            var translated = F(tabText);
            if (!string.Equals(translated, tabText, StringComparison.Ordinal))
            {
                tab.Header = translated;
            }
        }
        // Only tooltips set directly as a string are handled. A ToolTip object or an element used
        // as a tooltip is not converted by this method.
        if (element is FrameworkElement frameworkElement
            && frameworkElement.ToolTip is string tip
            && CanLocalize(frameworkElement, FrameworkElement.ToolTipProperty))
        {
            var translated = F(tip);
            if (!string.Equals(translated, tip, StringComparison.Ordinal))
            {
                frameworkElement.ToolTip = translated;
            }
        }
        // GridViewColumn is not a Visual, so the visual walk cannot reach it. Its string header is
        // converted here from the owning ListView, with the usual binding check on the column's
        // own HeaderProperty.
        if (element is ListView listView && listView.View is GridView gridView)
        {
            foreach (var column in gridView.Columns)
            {
                if (column.Header is string headerColumnText
                    && CanLocalize(column, GridViewColumn.HeaderProperty))
                {
                    var translated = F(headerColumnText);
                    if (!string.Equals(translated, headerColumnText, StringComparison.Ordinal))
                    {
                        column.Header = translated;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts as Russian, so before any SetLanguage call T and F convert English text back to
    /// Russian. It is declared before the tables, and static field initializers run in textual
    /// order.
    /// </summary>
    private static string _language = Russian;

    /// <summary>
    /// Russian UI text to English, keyed by the exact Russian string with ordinal, case-sensitive
    /// comparison. So "Основное" and "ОСНОВНОЕ" need separate entries, and emoji, trailing spaces,
    /// ellipses and "\n\n" endings are part of the key. Entries with {0}-style placeholders keep
    /// the same placeholders in both languages, so a template must be translated before
    /// string.Format fills it, because a formatted result no longer equals its key. The initializer
    /// assigns through the indexer, so a repeated key keeps the later value instead of failing.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["Поиск изображения"] = "Image Detection",
        ["Эталонное изображение"] = "Reference image",
        ["Загрузить изображение"] = "Load image",
        ["Захватить с экрана"] = "Capture from screen",
        ["Просмотреть"] = "View",
        ["Обрезать"] = "Crop",
        ["Распознавание"] = "Recognition",
        ["Режим сравнения"] = "Comparison mode",
        ["Оттенки серого"] = "Grayscale",
        ["Цветное изображение"] = "Color",
        ["Минимальное сходство"] = "Minimum similarity",
        ["Если изображение не обнаруживается, попробуйте немного уменьшить порог. При ложных срабатываниях увеличьте порог или уменьшите область поиска."] = "If the image is not found, try lowering the threshold slightly. For false matches, raise it or narrow the search region.",
        ["Текст уведомления"] = "Notification text",
        ["Снимок экрана в уведомлении"] = "Notification screenshot",
        ["По настройкам уведомлений"] = "Use notification settings",
        ["Добавлять снимок"] = "Attach screenshot",
        ["Без снимка"] = "No screenshot",
        ["Режим срабатывания"] = "Trigger mode",
        ["При появлении изображения"] = "On image appearance",
        ["При исчезновении изображения"] = "On image disappearance",
        ["Повторять, пока изображение присутствует"] = "Repeat while image is present",
        ["Повторять, пока изображение отсутствует"] = "Repeat while image is absent",
        ["Требовать первоначального обнаружения"] = "Require initial detection",
        ["После запуска дождаться подтверждённого появления, прежде чем сообщать об отсутствии."] = "Wait for confirmed presence after startup before reporting absence.",
        ["Ожидание первого обнаружения"] = "Waiting for initial detection",
        ["Подтверждение исчезновения"] = "Confirming disappearance",
        ["Условие отсутствия выполнено на этом кадре."] = "Absence condition met in this frame.",
        ["Условие отсутствия не выполнено на этом кадре."] = "Absence condition not met in this frame.",
        ["Условие присутствия выполнено на этом кадре."] = "Presence condition met in this frame.",
        ["Условие присутствия не выполнено на этом кадре."] = "Presence condition not met in this frame.",
        ["Минимальный интервал уведомлений (с)"] = "Minimum notification interval (s)",
        ["Подтверждений появления"] = "Checks to confirm appearance",
        ["Подтверждений исчезновения"] = "Checks to confirm disappearance",
        ["Большое число подтверждений может скрыть короткое событие."] = "More confirmation checks may miss a short event.",
        ["Число проверок без изображения для повторного ожидания."] = "Number of checks without the image before detection can trigger again.",
        ["Область поиска не выбрана."] = "Select a search region.",
        ["Область допустима."] = "Valid search region.",
        ["Проверьте область поиска."] = "Check the search region.",
        ["Область поиска"] = "Search region",
        ["Проверить совпадение"] = "Test matching",
        ["Применить выделение"] = "Use selection",
        ["Сравнение по цветовым каналам. Некоторые изменения оттенка могут остаться незаметны."] = "Compares color channels. Some shifts in hue may go undetected.",
        ["Сравнение структуры и яркости без учёта цвета."] = "Compares structure and brightness independently of color.",
        ["Изображения PNG, JPEG и BMP"] = "PNG, JPEG and BMP images",
        ["Выберите эталон на снимке окна"] = "Select a reference on the window capture",
        ["Выберите область поиска"] = "Select the search region",
        ["Снимок игрового окна"] = "Game window capture",
        ["Масштаб просмотра"] = "View zoom",
        ["Обрезка эталона"] = "Crop reference image",
        ["Заменить изображение"] = "Replace image",
        ["Эталон готов."] = "Reference image ready.",
        ["Загрузите изображение или захватите его с экрана."] = "Load an image or capture it from the screen.",
        ["Изображение найдено."] = "Image found.",
        ["Лучшее совпадение ниже порога."] = "The best match is below the threshold.",
        ["Изображение не найдено."] = "Image not found.",
        ["Ошибка распознавания изображения."] = "Image recognition failed.",
        ["Поиск"] = "Search",
        ["Сходство"] = "Similarity",
        ["Порог"] = "Threshold",
        ["мс"] = "ms",
        ["Отменить операцию"] = "Cancel operation",
        ["Операция отменена."] = "Operation canceled.",
        ["Не удалось захватить изображение игрового окна."] = "Could not capture the game window.",
        ["Не удалось обработать изображение."] = "Could not process the image.",
        ["Нет доступа к файлу изображения."] = "The image file is inaccessible.",
        ["Изображение превышает предел 128 × 128 пикселей или 8 МиБ."] = "The image exceeds 128 × 128 pixels or 8 MiB.",
        ["Поддерживаются изображения PNG, JPEG и BMP."] = "Supported formats are PNG, JPEG and BMP.",
        ["Файл изображения повреждён."] = "The image file is damaged.",
        ["Выберите изображение без прозрачности."] = "Choose an opaque image.",
        ["В эталоне мало различимых деталей для выбранного режима."] = "The reference has too little detail for this comparison mode.",
        ["Эталон больше области поиска."] = "The reference is larger than the search region.",
        ["Проверьте сходство (50–100%), интервал (1–86400 с) и число подтверждений (1–60)."] = "Check similarity (50–100%), interval (1–86400 s), and confirmation counts (1–60).",
        ["Предпросмотр проверяет один кадр и не отправляет тревоги."] = "Preview checks one frame and sends no alerts.",
        ["Индикатор отключён"] = "Indicator disabled",
        ["Изображение обнаружено"] = "Image detected",
        ["Изображение не обнаружено"] = "Image not detected",
        ["Подтверждение"] = "Confirming",
        ["Ошибка шаблона"] = "Template error",
        ["Ошибка распознавания"] = "Recognition error",
        ["Проверка отложена"] = "Check deferred",
        ["Ожидание окна"] = "Waiting for window",
        ["Ожидание"] = "Waiting",
        ["Ошибка захвата"] = "Capture error",
        ["В очереди Telegram"] = "Queued for Telegram",
        ["Принято Telegram"] = "Accepted by Telegram",
        ["Ошибка доставки Telegram"] = "Telegram delivery failed",
        ["Уведомление не отправлено"] = "Notification not sent",
        ["Тревога сформирована"] = "Alert generated",
        ["Последняя тревога"] = "Last alert",
        ["Открыть снимок"] = "Open screenshot",
        ["Сохранённый снимок недоступен."] = "The saved screenshot is unavailable.",
        ["Не удалось сохранить эталон. Проверьте доступ к папке и свободное место."] = "Could not save the reference. Check folder access and available disk space.",
        ["Не удалось безопасно загрузить или восстановить историю. Новые события будут видны в текущем сеансе, но не сохранятся. Восстановите доступ к history.json или его резервной копии и перезапустите приложение."] = "Event history could not be loaded or recovered safely. New events will be visible in this session but will not be saved. Restore access to history.json or its backup and restart the application.",
        ["Настройки"] = "Settings",
        ["Не удалось безопасно восстановить настройки и секреты. Запись отключена. Сохраните копию каталога данных и проверьте файлы восстановления."] = "Settings and secrets could not be recovered safely. Saving is disabled. Back up the data directory and check the recovery files.",
        ["Game Monitor уже запущен для этого каталога данных."] = "Game Monitor is already running for this data directory.",
        ["Не удалось получить доступ к каталогу данных Game Monitor."] = "Game Monitor could not access its data directory.",
        ["Очистить Bot Token и учётные данные прокси? После сохранения восстановление настроек не вернёт очищенные значения. Отдельные архивные копии могут сохраниться."] = "Clear the bot token and proxy credentials? After saving, recovery will not restore the cleared values. Separate archival copies may remain.",
        ["Проверьте поле «{0}». Допустимое значение: {1}."] = "Check the “{0}” field. Allowed value: {1}.",
        ["Не удалось сохранить настройки. Проверьте доступ к файлам приложения и повторите попытку."] = "Settings could not be saved. Check access to the application files and try again.",
        ["Настройки не сохранены."] = "Settings were not saved.",
        ["Порт SOCKS5"] = "SOCKS5 port",
        ["Порт HTTP proxy"] = "HTTP proxy port",
        ["Порт Tor"] = "Tor port",
        ["Схема HTTP proxy"] = "HTTP proxy scheme",
        ["Режим Tor"] = "Tor mode",
        ["Маршрут Custom API"] = "Custom API route",
        ["Порядок маршрутов в Auto"] = "Route order in Auto",
        ["Адрес API"] = "API address",
        ["Хост"] = "Host",
        ["Логин"] = "Username",
        ["Пароль"] = "Password",
        ["Событие мониторинга добавлено в историю."] = "A monitoring event was added to history.",
        ["Telegram: ожидающие уведомления отброшены после изменения получателя или отключения отправки."] = "Telegram: pending notifications were discarded because the recipient changed or sending was disabled.",
        ["Telegram: ошибка отправки уведомления."] = "Telegram: notification delivery failed.",
        ["Telegram: ошибка обработки команды."] = "Telegram: command processing failed.",
        ["Telegram: предыдущий перезапуск завершился ошибкой."] = "Telegram: the previous restart failed.",
        ["Telegram: ошибка завершения polling."] = "Telegram: polling shutdown failed.",
        ["Telegram: не удалось обновить статус."] = "Telegram: could not update the status.",
        ["Управление Telegram, подключением, мониторингом и интерфейсом."] = "Configure Telegram, connections, monitoring and interface settings.",
        ["Уведомления и команды"] = "Notifications and commands",
        ["Учётные данные"] = "Credentials",
        ["Маршрутизация"] = "Routing",
        ["Проверка подключения"] = "Connection tests",
        ["Параметры проверки"] = "Monitoring checks",
        ["История и журнал"] = "History and log",
        ["Скриншоты"] = "Screenshots",
        ["Запуск и поведение"] = "Startup and behavior",
        ["События мониторинга и уведомлений"] = "Monitoring and notification events",
        ["Последние события и диагностические сообщения"] = "Recent events and diagnostic messages",
        ["Настройки BAR"] = "BAR settings",
        ["Настройки COLOR_TRIGGER"] = "COLOR_TRIGGER settings",
        ["Уровни тревоги"] = "Alert levels",
        ["Порог совпадения цвета"] = "Color match threshold",
        ["Сохранить"] = "Save",
        ["Отмена"] = "Cancel",
        ["Закрыть"] = "Close",
        ["Удалить"] = "Delete",
        ["Изменить"] = "Edit",
        ["Копировать"] = "Copy",
        ["Переименовать"] = "Rename",
        ["Добавить"] = "Add",
        ["+ Добавить"] = "+ Add",
        ["+ Добавить персонажа"] = "+ Add character",
        ["+ Добавить индикатор"] = "+ Add indicator",
        ["▶ Запустить"] = "▶ Start",
        ["■ Стоп"] = "■ Stop",
        ["■ Остановить"] = "■ Stop",
        ["⏹ Остановить"] = "⏹ Stop",
        ["⏹\uFE0F Остановить"] = "⏹\uFE0F Stop",
        ["▶\uFE0F Запустить"] = "▶\uFE0F Start",
        ["История"] = "History",
        ["Журнал"] = "Log",
        ["Техподдержка"] = "Support",
        ["Проверить сейчас"] = "Check now",
        ["Скриншот"] = "Screenshot",
        ["Диагностика Telegram"] = "Telegram diagnostics",
        ["Управление профилями…"] = "Manage profiles…",
        ["Профиль"] = "Profile",
        ["Профиль:"] = "Profile:",
        ["Все профили"] = "All profiles",
        ["Персонажи"] = "Characters",
        ["Управление профилями"] = "Manage profiles",
        ["Дополнительно"] = "More actions",
        ["Окна:"] = "Windows:",
        ["Интервал:"] = "Interval:",
        ["Персонаж"] = "Character",
        ["Персонажей"] = "Characters",
        ["Персонажи ещё не добавлены"] = "No characters added yet",
        ["Начало работы"] = "Getting started",
        ["Добавьте персонажа, выберите его игровое окно и настройте полоски или цветовые триггеры."] = "Add a character, select its game window, and configure bars or color triggers.",
        ["Карточка персонажа открывает его настройки. Дополнительные функции находятся в меню ⋯."] = "Click a character card to open its settings. Additional functions are in the ⋯ menu.",
        ["Нажмите для настройки. Перетащите для перестановки. ПКМ или Shift+F10 — меню карточки."] = "Click to configure. Drag to swap cards. Right-click or press Shift+F10 for the card menu.",
        ["Настроить индикатор"] = "Configure indicator",
        ["Сохранить отчёт"] = "Save report",
        ["Диагностический отчёт (*.json)|*.json"] = "Diagnostic report (*.json)|*.json",
        ["Отчёт содержит технические показатели и сохраняется только в выбранный файл."] = "The report contains technical metrics and is saved only to the file you choose.",
        ["Диагностический отчёт сохранён."] = "Diagnostic report saved.",
        ["Не удалось сохранить отчёт. Проверьте доступ и свободное место, затем выберите новое имя файла JSON."] = "Could not save the report. Check permissions and free space, then choose a new JSON file name.",
        ["Экспорт профиля…"] = "Export profile…",
        ["Импорт профиля…"] = "Import profile…",
        ["Библиотека эталонов"] = "Image template library",
        ["Поиск по имени эталона"] = "Search by template name",
        ["Выбрать из библиотеки…"] = "Choose from library…",
        ["Сохранить PNG…"] = "Save PNG…",
        ["Имя эталона"] = "Template name",
        ["Выбрать эталон"] = "Choose template",
        ["Удалить из библиотеки"] = "Remove from library",
        ["В библиотеке пока нет эталонов."] = "The library has no templates yet.",
        ["Эталоны не найдены."] = "No templates match.",
        ["Количество использований: {0}"] = "Indicators using this template: {0}",
        ["Проверка ожидается"] = "Waiting to check",
        ["Эталон доступен"] = "Template available",
        ["PNG отсутствует"] = "PNG missing",
        ["Нет доступа к PNG"] = "PNG inaccessible",
        ["PNG повреждён или не поддерживается"] = "PNG damaged or unsupported",
        ["Заменить существующий PNG?"] = "Replace the existing PNG?",
        ["Не удалось сохранить PNG эталона."] = "Could not save the template PNG.",
        ["Удалить эталон из библиотеки? PNG может быть нужен резервным копиям."] = "Remove the template from the library? Backups may still need the PNG.",
        ["Не удалось удалить эталон. Проверьте его использования и открытые редакторы."] = "Could not remove the template. Check its uses and any open editors.",
        ["Не удалось сохранить имя эталона."] = "Could not save the template name.",
        ["Проверить карантин"] = "Check quarantine",
        ["Переместить старые PNG без ссылок в карантин?"] = "Move old unreferenced PNGs to quarantine?",
        ["Перемещено в карантин: {0}"] = "Moved to quarantine: {0}",
        ["Карантин отложен. Проверьте резервные копии и доступность эталонов."] = "Quarantine was deferred. Check backups and template availability.",
        ["Экспорт профиля"] = "Export profile",
        ["Импорт профиля"] = "Import profile",
        ["Профили Game Monitor (*.json)|*.json"] = "Game Monitor profiles (*.json)|*.json",
        ["Файл содержит имена и настройки выбранного профиля. Ссылки на игровые окна и секреты в файл не входят. Продолжить?"] = "The file contains names and settings from the selected profile. Game window bindings and secrets are excluded. Continue?",
        ["Профиль экспортирован."] = "Profile exported.",
        ["Не удалось создать файл. Проверьте доступ и свободное место, затем выберите новое имя файла."] = "Could not create the file. Check permissions and free space, then choose a new file name.",
        ["Будет добавлен профиль «{0}». Персонажей: {1}. Индикаторов: {2}."] = "Profile “{0}” will be added. Characters: {1}. Indicators: {2}.",
        ["BAR: подтверждения тревоги — {0}, восстановления — {1}, гистерезис — {2:G} п. п."] = "BAR: alarm confirmations – {0}, recovery confirmations – {1}, hysteresis – {2:G} pp.",
        ["Профиль и персонажи будут выключены. Привяжите игровые окна и включите нужных персонажей после импорта."] = "The profile and characters will be disabled. Bind the game windows and enable the characters you need after import.",
        ["Профиль добавлен."] = "Profile added.",
        ["Профиль добавлен, но не удалось сохранить порядок карточек."] = "The profile was added, but the card order could not be saved.",
        ["JSON-файл повреждён или не соответствует схеме профиля."] = "The JSON file is damaged or does not match the profile schema.",
        ["Не удалось прочитать файл профиля. Проверьте доступ к файлу."] = "Could not read the profile file. Check file permissions.",
        ["Файл не является профилем Game Monitor."] = "This file is not a Game Monitor profile.",
        ["Версия схемы файла профиля не поддерживается."] = "The profile file uses an unsupported schema version.",
        ["Файл или коллекции профиля превышают допустимый размер."] = "The file or its profile collections exceed the size limit.",
        ["Файл содержит недопустимые настройки или повторяющиеся идентификаторы."] = "The file contains invalid settings or duplicate identifiers.",
        ["В профиле повторяется идентификатор персонажа."] = "The profile contains a duplicate character ID.",
        ["В профиле повторяется идентификатор индикатора."] = "The profile contains a duplicate indicator ID.",
        ["В профиле есть индикатор с недопустимыми настройками."] = "The profile contains an indicator with invalid settings.",
        ["В профиле есть некорректная ссылка на эталонное изображение."] = "The profile contains an invalid image template reference.",
        ["Не найден PNG эталонного изображения. Восстановите файл эталона из резервной копии."] = "An image template PNG is missing. Restore it from a backup.",
        ["PNG эталонного изображения повреждён или имеет неподдерживаемый формат."] = "An image template PNG is damaged or has an unsupported format.",
        ["Нет доступа к хранилищу эталонных изображений."] = "The image template storage is inaccessible.",
        ["Не удалось сформировать JSON профиля."] = "Could not serialize the profile JSON.",
        ["Список профилей изменился. Проверьте имя и повторите импорт."] = "The profile list changed. Review the name and try importing again.",
        ["Не удалось сохранить импортированный профиль. Проверьте доступ к каталогу данных и свободное место."] = "Could not save the imported profile. Check data folder permissions and free space.",
        ["Полоска"] = "Bar",
        ["Настройки подключения"] = "Connection settings",
        ["Получатель (getChat)"] = "Recipient (getChat)",
        ["Настройки Telegram недоступны."] = "Telegram settings are unavailable.",
        ["Заполните Bot Token и Chat ID."] = "Enter a Bot Token and Chat ID.",
        ["Заполните Bot Token."] = "Enter a Bot Token.",
        ["Заполните Chat ID."] = "Enter a Chat ID.",
        ["Доступный маршрут Telegram не настроен."] = "No eligible Telegram route is configured.",
        ["Токен отклонён Telegram API."] = "Telegram API rejected the token.",
        ["Проверьте токен и адрес Telegram API."] = "Check the token and the Telegram API address.",
        ["Прокси требует авторизацию."] = "The proxy requires authentication.",
        ["Прокси отклонил авторизацию."] = "The proxy rejected authentication.",
        ["Telegram API подтвердил токен и вернул сведения о боте."] = "Telegram API accepted the token and returned bot information.",
        ["Telegram API вернул сведения о получателе."] = "Telegram API returned recipient information.",
        ["Telegram API отклонил запрос получателя."] = "Telegram API rejected the recipient lookup.",
        ["Telegram API вернул ошибку."] = "Telegram API reported an error.",
        ["Получен неожиданный ответ API."] = "The API returned an unexpected response.",
        ["Сервер вернул ошибку HTTP."] = "The server returned an HTTP error.",
        ["Истекло время ожидания ответа."] = "The request timed out.",
        ["Ошибка DNS."] = "DNS resolution failed.",
        ["Ошибка TLS."] = "TLS negotiation failed.",
        ["Сбой соединения на маршруте через прокси."] = "Connection failed on the proxy route.",
        ["Не удалось подключиться к Telegram API."] = "Could not connect to the Telegram API.",
        ["Не удалось выполнить проверку маршрута."] = "The route could not be checked.",
        ["Отправка сообщений этой проверкой не проверяется."] = "This check does not verify message delivery.",
        ["В плане проверки есть маршрут через прокси."] = "The test plan includes a proxy route.",
        ["В плане проверки нет маршрутов через прокси."] = "The test plan has no proxy routes.",
        ["Не удалось завершить диагностику."] = "Could not complete diagnostics.",
        ["Настройки изменились. Повторите диагностику."] = "Settings changed. Run diagnostics again.",
        ["Не удалось скопировать отчёт."] = "Could not copy the report.",
        ["Выполняется"] = "Running",
        ["Успешно"] = "Success",
        ["Предупреждение"] = "Warning",
        ["Отменено"] = "Cancelled",
        ["Ожидает"] = "Pending",
        ["Пропущено"] = "Skipped",
        ["Повторить"] = "Run again",
        ["Отменить проверку"] = "Cancel check",
        ["Копировать отчёт"] = "Copy report",
        ["Неизвестный тип"] = "Unknown type",
        ["Цветовой сигнал"] = "Color trigger",
        ["Расширенные параметры"] = "Advanced settings",
        ["Первый порог тревоги"] = "First alarm threshold",
        ["Количество уровней"] = "Levels",
        ["Введите порог тревоги от 0 до 100%."] = "Enter an alarm threshold from 0 to 100%.",
        ["Проверьте размер области и её положение внутри видимой части игрового окна. Выберите область заново."] = "Check the region size and position inside the visible game window. Select the region again.",
        ["Настройки индикатора изменились. Откройте редактор снова."] = "The indicator settings have changed. Reopen the editor.",
        ["Не удалось сохранить индикатор."] = "Could not save the indicator.",
        ["Конфигурация изменилась. Откройте редактор снова."] = "The configuration changed. Reopen the editor.",
        ["Приложение закрывается."] = "The application is closing.",
        ["Не удалось сохранить профили."] = "Could not save the profiles.",
        ["Не удалось сохранить персонажа."] = "Could not save the character.",
        ["Не удалось удалить персонажа."] = "Could not delete the character.",
        ["Не удалось прочитать порядок карточек."] = "Could not read the character card order.",
        ["Не удалось сохранить порядок карточек."] = "Could not save the character card order.",
        ["Основное"] = "General",
        ["ОСНОВНОЕ"] = "GENERAL",
        ["Ник персонажа:"] = "Character name:",
        ["Мониторинг персонажа включён"] = "Character monitoring enabled",
        ["Игровое окно"] = "Game window",
        ["ИГРОВОЕ ОКНО"] = "GAME WINDOW",
        ["Выберите игровое окно"] = "Select game window",
        ["Обновить список"] = "Refresh list",
        ["Выбрать кликом"] = "Select by click",
        ["Окно не выбрано."] = "No window selected.",
        ["Можно выбрать окно из списка или нажать «Выбрать кликом», после чего один раз кликнуть по игровому окну."] = "Select a window from the list or click “Select by click”, then click the game window once.",
        ["Контроль зависания"] = "Freeze detection",
        ["КОНТРОЛЬ ЗАВИСАНИЯ"] = "FREEZE DETECTION",
        ["Включить"] = "Enable",
        ["Через, сек."] = "After, sec.",
        ["Мин. изменение кадра, %"] = "Min. frame change, %",
        ["Индикаторы"] = "Indicators",
        ["ИНДИКАТОРЫ"] = "INDICATORS",
        ["Совет: после добавления индикатора откройте его и нажмите «Проверить индикатор», чтобы сразу увидеть распознанное значение."] = "Tip: after adding an indicator, open it and click “Test indicator” to immediately see the detected value.",
        ["Индикатор"] = "Indicator",
        ["Индикатор включён"] = "Indicator enabled",
        ["Название"] = "Name",
        ["Тип"] = "Type",
        ["Условие срабатывания"] = "Trigger condition",
        ["≤  меньше или равно"] = "≤  less than or equal",
        ["≥  больше или равно"] = "≥  greater than or equal",
        ["Цвет"] = "Color",
        ["Допуск"] = "Tolerance",
        ["Область"] = "Region",
        ["Выбрать область на снимке окна"] = "Select region on window snapshot",
        ["🎯 Пипетка по окну"] = "🎯 Pick color from window",
        ["Пипетка"] = "Color picker",
        ["Цвет из центра области"] = "Color from region center",
        ["Уровни BAR"] = "BAR levels",
        ["Предпросмотр и проверка"] = "Preview and test",
        ["Проверяется видимая область экрана. Оставьте её открытой."] = "The test uses the visible screen area. Keep it unobstructed.",
        ["Проверка выполняется…"] = "Checking…",
        ["Повторить проверку"] = "Test again",
        ["Проверьте размер области и её положение внутри видимой части игрового окна."] = "Check the region size and its position inside the visible game window.",
        ["Предыдущая проверка ещё завершает работу."] = "The previous test is still finishing.",
        ["Не удалось получить или проанализировать снимок области."] = "Could not capture or analyze the region.",
        ["Снимок области"] = "Captured region",
        ["Эталонный цвет"] = "Reference color",
        ["Доля совпавших пикселей"] = "Matching pixels",
        ["Условие по кадру"] = "Frame condition",
        ["выполнено"] = "met",
        ["не выполнено"] = "not met",
        ["Движок отправляет тревогу при переходе триггера в активное состояние."] = "Monitoring sends an alert when the trigger transitions to active.",
        ["Заполнение BAR"] = "BAR fill",
        ["восстановление"] = "recovery",
        ["Уровень по кадру"] = "Frame level",
        ["Уровни тревоги не заданы."] = "No alarm levels are configured.",
        ["Ни один порог тревоги на этом кадре не достигнут."] = "No alarm threshold is met in this frame.",
        ["Проверок подряд для тревоги"] = "Consecutive checks for an alert",
        ["для восстановления"] = "for recovery",
        ["Гистерезис"] = "Hysteresis",
        ["п. п."] = "pp",
        ["Гистерезис применяется к активному уровню, когда ни один порог тревоги не достигнут."] = "Hysteresis applies to the active level when no alarm threshold is met.",
        ["Индикатор выключен в черновике."] = "The indicator is disabled in the draft.",
        ["Это анализ одного кадра. Рабочее состояние тревоги не учитывается и не меняется."] = "This analyzes one frame. The live alarm state is neither used nor changed.",
        ["Проверить индикатор"] = "Test indicator",
        ["Порог совпадения цвета:"] = "Color match threshold:",
        ["Уровень тревоги"] = "Alert level",
        ["Порог, %"] = "Threshold, %",
        ["Направление сравнения задаётся в настройках индикатора."] = "Comparison direction is configured in the indicator settings.",
        ["Прикреплять скриншот"] = "Attach screenshot",
        ["Эмодзи"] = "Emoji",
        ["Выбор области"] = "Region selection",
        ["Зажмите ЛКМ и выделите область. Enter — принять, Esc — отмена."] = "Hold the left mouse button and select a region. Enter — accept, Esc — cancel.",
        ["Кликните по нужному цвету. Esc — отмена."] = "Click the desired color. Esc — cancel.",
        ["Кликните в любое место окна игры. ESC — отмена."] = "Click anywhere in the game window. ESC — cancel.",
        ["Профили игр"] = "Game profiles",
        ["Профили позволяют разделять персонажей по разным играм или серверам."] = "Profiles let you separate characters by game or server.",
        ["Вкл / выкл"] = "On / off",
        ["История событий"] = "Event history",
        ["Время"] = "Time",
        ["Событие"] = "Event",
        ["Подробности"] = "Details",
        ["Журнал Game Monitor"] = "Game Monitor log",
        ["Копировать выбранное"] = "Copy selected",
        ["Выделить всё"] = "Select all",
        ["Telegram"] = "Telegram",
        ["Использовать Telegram"] = "Use Telegram",
        ["Принимать команды из Telegram"] = "Receive commands from Telegram",
        ["События захвата игрового окна"] = "Game window capture events",
        ["Повтор тревоги через (мин.)"] = "Repeat active alarms after (min)",
        ["Выключено"] = "Off",
        ["Уведомления мониторинга"] = "Monitoring notifications",
        ["Режим подключения"] = "Connection mode",
        ["В Auto сначала пробовать последний успешный способ"] = "In Auto, try the last successful method first",
        ["Подключение"] = "Connection",
        ["Включить Direct"] = "Enable Direct",
        ["Включить SOCKS5"] = "Enable SOCKS5",
        ["DNS через proxy (SOCKS5h)"] = "DNS through proxy (SOCKS5h)",
        ["Включить HTTP proxy"] = "Enable HTTP proxy",
        ["Включить Tor"] = "Enable Tor",
        ["Включить Custom API"] = "Enable Custom API",
        ["Тест Telegram"] = "Test Telegram",
        ["Диагностика маршрутов"] = "Route diagnostics",
        ["Очистить сохранённые секреты"] = "Clear saved secrets",
        ["Мониторинг"] = "Monitoring",
        ["Интервал проверки, сек."] = "Check interval, sec.",
        ["Низких проверок подряд"] = "Consecutive alert checks",
        ["Проверок восстановления подряд"] = "Consecutive recovery checks",
        ["Гистерезис восстановления, %"] = "Recovery hysteresis, %",
        ["Окно отсутствует, сек."] = "Window missing, sec.",
        ["Экран заблокирован, сек."] = "Screen locked, sec.",
        ["История, записей"] = "History entries",
        ["Строк журнала"] = "Log lines",
        ["Не сохранять локальную копию при отправке снимка из приложения"] = "Do not keep a local copy when sending a screenshot from the app",
        ["Не удалось очистить служебный каталог вложений Telegram. Проверьте доступ к каталогу."] = "Could not clean up Telegram attachments. Check access to the attachment directory.",
        ["Достигнут лимит служебного хранилища снимков Telegram."] = "The Telegram screenshot storage limit has been reached.",
        ["Не удалось подготовить снимок. Проверьте доступ и свободное место в каталоге снимков."] = "Could not prepare the screenshot. Check access and free space in the screenshot directory.",
        ["Интерфейс"] = "Interface",
        ["Обновления"] = "Updates",
        ["Проверять обновления при запуске"] = "Check for updates on startup",
        ["Проверить обновления"] = "Check for updates",
        ["Открыть страницу релиза"] = "Open release page",
        ["Установленная версия"] = "Installed version",
        ["Последняя стабильная версия"] = "Latest stable version",
        ["Последняя успешная проверка"] = "Last successful check",
        ["Доступно обновление"] = "Update available",
        ["Не удалось открыть страницу релиза."] = "Could not open the release page.",
        ["Язык интерфейса"] = "Interface language",
        ["Записывать журнал и диагностику на диск"] = "Write logs and diagnostics to disk",
        ["По умолчанию выключено. Журнал в окне продолжает работать."] = "Off by default. The on-screen log remains available.",
        ["Удалить старые файлы журналов"] = "Delete old log files",
        ["Очистка журналов"] = "Clear log files",
        ["Удалить старые файлы обычного журнала и диагностики ресурсов?\nЖурнал критических ошибок не удаляется."] = "Delete old log and resource diagnostics files?\nThe critical error log will not be deleted.",
        ["Журнал критических ошибок не удаляется."] = "The critical error log will not be deleted.",
        ["Русский"] = "Russian",
        ["Применяется сразу после сохранения настроек."] = "Applied immediately after saving settings.",
        ["Запускать Game Monitor вместе с Windows"] = "Start Game Monitor with Windows",
        ["X сворачивает в трей"] = "X minimizes to tray",
        ["Запускать свёрнутым в трей"] = "Start minimized to tray",
        ["Автоматически запускать мониторинг"] = "Start monitoring automatically",
        ["Открыть Game Monitor"] = "Open Game Monitor",
        ["Запустить мониторинг"] = "Start monitoring",
        ["Остановить мониторинг"] = "Stop monitoring",
        ["Выход"] = "Exit",
        ["Запущен"] = "Running",
        ["Остановлен"] = "Stopped",
        ["Готов"] = "Ready",
        ["Ошибка"] = "Error",
        ["Норма"] = "Normal",
        ["Пауза"] = "Pause",
        ["Возобновить"] = "Resume",
        ["На паузе"] = "Paused",
        ["Триггер"] = "Trigger",
        ["Включён"] = "Enabled",
        ["Отключён"] = "Disabled",
        ["Низкий"] = "Low",
        ["Критический"] = "Critical",
        ["● МОНИТОРИНГ АКТИВЕН"] = "● MONITORING ACTIVE",
        ["○ Мониторинг остановлен"] = "○ Monitoring stopped",
        ["⚠ ОКНО НЕ НАЙДЕНО"] = "⚠ WINDOW NOT FOUND",
        ["    Проверка: "] = "    Check: ",
        ["☰ Меню"] = "☰ Menu",
        ["📊 Статус"] = "📊 Status",
        ["📸 Экран"] = "📸 Screen",
        ["👥 Персонажи"] = "👥 Characters",
        ["👤 Персонажи"] = "👤 Characters",
        ["⚙ Управление"] = "⚙ Controls",
        ["⬅ Назад"] = "⬅ Back",
        ["⬅ Меню"] = "⬅ Menu",
        ["⬅ Персонажи"] = "⬅ Characters",
        ["🔄 Проверить"] = "🔄 Check now",
        ["📷 Скриншот: "] = "📷 Screenshot: ",
        ["📸 Скриншот"] = "📸 Screenshot",
        ["Выберите раздел:"] = "Choose a section:",
        ["Выберите персонажа:"] = "Select a character:",
        ["Управление мониторингом:"] = "Monitoring controls:",
        ["Команда не распознана. Используйте кнопки меню."] = "Command not recognized. Use the menu buttons.",
        ["В Game Monitor нет включённых персонажей."] = "There are no enabled characters in Game Monitor.",
        ["Не удалось определить персонажа."] = "Could not determine the character.",
        ["Добавьте хотя бы одного включённого персонажа."] = "Add at least one enabled character.",
        ["Сначала остановите мониторинг."] = "Stop monitoring first.",
        ["Сначала выберите окно."] = "Select a window first.",
        ["Введите название."] = "Enter a name.",
        ["Некорректный порог."] = "Invalid threshold.",
        ["Интервал должен быть > 0"] = "Interval must be > 0",
        ["Тест отправлен."] = "Test message sent.",
        ["Диагностика"] = "Diagnostics",
        ["Ресурсы процесса"] = "Process resources",
        ["Рабочий набор"] = "Working set",
        ["Частная память"] = "Private memory",
        ["Загрузка CPU"] = "CPU usage",
        ["Дескрипторы"] = "Handles",
        ["GDI-объекты"] = "GDI objects",
        ["USER-объекты"] = "USER objects",
        ["Время работы"] = "Uptime",
        ["Активные персонажи"] = "Active characters",
        ["Активные индикаторы"] = "Active indicators",
        ["Последний цикл"] = "Last cycle",
        ["Всего циклов"] = "Total cycles",
        ["Ошибки проверок"] = "Check errors",
        ["В очереди"] = "Pending",
        ["Лимит очереди"] = "Queue capacity",
        ["Сброс при перегрузке"] = "Dropped on overflow",
        ["Отправитель"] = "Sender",
        ["Приём команд"] = "Command polling",
        ["Очистить секреты"] = "Clear secrets",
        ["Сохранённые секреты удалены."] = "Saved secrets have been deleted.",
        ["После этого их нужно будет ввести заново."] = "You will need to enter them again afterwards.",
        ["Профиль с таким названием уже существует."] = "A profile with this name already exists.",
        ["Новый профиль"] = "New profile",
        ["Название профиля:"] = "Profile name:",
        ["Новое название:"] = "New name:",
        ["Переименование профиля"] = "Rename profile",
        ["Удаление профиля"] = "Delete profile",
        ["Профиль нельзя удалить"] = "Profile cannot be deleted",
        ["Сначала перенесите или удалите персонажей из этого профиля."] = "Move or delete the characters from this profile first.",
        ["Выбор окна"] = "Window selection",
        ["Не удалось определить игровое окно под выбранной точкой.\n\n"] = "Could not detect a game window under the selected point.\n\n",
        ["Попробуйте кликнуть по заголовку окна или по центральной части игры."] = "Try clicking the window title bar or the central area of the game.",
        ["Укажите профиль и ник персонажа."] = "Specify a profile and character name.",
        ["Выберите игровое окно."] = "Select a game window.",
        ["Ошибка сохранения"] = "Save error",
        ["Не удалось сохранить персонажа.\n\n"] = "Could not save the character.\n\n",
        ["Не удалось сохранить изменения персонажа.\n\n"] = "Could not save character changes.\n\n",
        ["Подробности записаны в game_monitor_crash.log."] = "Details were written to game_monitor_crash.log.",
        ["Не удалось открыть Telegram техподдержки.\n\n"] = "Could not open Telegram support.\n\n",
        ["Telegram Bot Token не задан."] = "Telegram Bot Token is not set.",
        ["Не удалось подключиться к Telegram. "] = "Could not connect to Telegram. ",
        ["В Auto не включён ни один Telegram transport."] = "No Telegram transport is enabled in Auto mode.",
        ["SOCKS5 отключён. Включите SOCKS5 или выберите другой маршрут Telegram."] = "SOCKS5 is disabled. Enable SOCKS5 or choose another Telegram route.",
        ["Маршрут Telegram изменён. Повторите запрос."] = "The Telegram route changed. Try the request again.",
        ["неизвестно"] = "unknown",
        ["без изменений"] = "no changes",
        ["окно пропало"] = "window missing",
        ["фото: да"] = "photo: yes",
        ["фото: нет"] = "photo: no",
        ["да"] = "yes",
        ["нет"] = "no",
        ["найдено"] = "found",
        ["не найдено"] = "not found",
        ["запущен"] = "running",
        ["остановлен"] = "stopped",
        ["🟢 Мониторинг запущен"] = "🟢 Monitoring started",
        ["🔴 Мониторинг остановлен"] = "🔴 Monitoring stopped",
        ["🔒 Экран Windows заблокирован"] = "🔒 Windows screen locked",
        ["🔓 Экран Windows разблокирован"] = "🔓 Windows screen unlocked",
        ["🪟 Недоступны все игровые окна"] = "🪟 All game windows unavailable",
        ["🪟 Игровое окно пропало"] = "🪟 Game window missing",
        ["🟢 Игровое окно снова найдено"] = "🟢 Game window found again",
        ["🟢 Изображение снова меняется"] = "🟢 Image is changing again",
        ["⚠\uFE0F Возможно, игра зависла"] = "⚠\uFE0F Game may be frozen",
        ["🎨 Цветовой триггер сработал"] = "🎨 Color trigger activated",
        ["🟢 Цветовой триггер сброшен"] = "🟢 Color trigger reset",
        ["Недостаточно свободной ОЗУ: захват экрана временно приостановлен."] = "Low available RAM: screen capture temporarily paused.",
        ["ОЗУ восстановилась: захват экрана возобновлён."] = "RAM available again: screen capture resumed.",
        ["Окно игры"] = "Game window",
        ["Состояние"] = "Status",
        ["Ошибка выполнения команды."] = "Command execution error.",
        ["Game Monitor перехватил ошибку интерфейса."] = "Game Monitor caught a UI error.",
        ["Game Monitor - ошибка"] = "Game Monitor - Error",
        ["Game Monitor - ошибка сохранения"] = "Game Monitor - Save error",
        ["Не удалось определить путь Game Monitor."] = "Could not determine the Game Monitor path.",
        ["Не удалось установить одноразовый mouse hook."] = "Could not install the one-shot mouse hook.",
        ["нет данных"] = "no data",
        ["последний замер"] = "last sample",
        ["Telegram: слишком много команд. Повторите запрос позже."] = "Telegram: too many commands. Try again later.",
        ["🔄 Проверка выполнена."] = "🔄 Check completed.",
        ["Удалить сохранённые Bot Token и учётные данные proxy?"] = "Delete the saved Bot Token and proxy credentials?",
        ["Telegram работает."] = "Telegram is working.",
        ["Ошибка выбора окна:"] = "Window selection error:",
        ["Ошибка:"] = "Error:",
        ["Игровое окно не найдено."] = "Game window not found.",
        ["Удалить персонажа"] = "Delete character",
        ["Клонировать персонажа"] = "Clone character",
        ["Исходный персонаж больше не доступен."] = "The original character is no longer available.",
        ["копия"] = "copy",
        ["Выберите другое доступное игровое окно для копии."] = "Choose a different available game window for the copy.",
        ["Не удалось сохранить копию персонажа."] = "Could not save the character copy.",
        ["Копия сохранена, но не удалось сохранить порядок карточек."] = "The character copy was saved, but the card order could not be saved.",
        ["Удалить профиль"] = "Delete profile",
        ["В профиле"] = "Profile",
        ["Мониторинг остановлен"] = "Monitoring stopped",
        ["Мониторинг активен"] = "Monitoring active",
        ["Мониторинг запущен"] = "Monitoring running",
        ["Проверка: --"] = "Check: --",
        ["Проверка:"] = "Check:",
        ["Управление профилями..."] = "Manage profiles...",
        ["Запустить"] = "Start",
        ["Стоп"] = "Stop",
        ["Добавить персонажа"] = "Add character",
        ["Окно"] = "Window",
        ["Последняя проверка"] = "Last check",
        ["Все"] = "All",
    };

    /// <summary>
    /// Russian and English pieces of messages assembled at run time with names, counts or error
    /// text. F replaces them anywhere in a string, in either direction, without word-boundary
    /// checks. That is why many carry their own leading or trailing spaces and punctuation: " из "
    /// becomes " of " only between words, and "Ошибка: " keeps the space that separates it from the
    /// detail that follows.
    /// </summary>
    private static readonly (string Russian, string English)[] Fragments =
    {
        ("Недоступны все контролируемые игровые окна: ", "All monitored game windows are unavailable: "),
        ("Возможные причины: игры закрыты, ", "Possible reasons: games are closed, "),
        ("завершились с ошибкой или изменилось состояние Windows-сеанса.", "crashed, or the Windows session state changed."),
        ("Визуальный мониторинг игровых окон приостановлен до разблокировки.", "Visual monitoring of game windows is paused until Windows is unlocked."),
        ("Визуальный мониторинг игровых окон возобновлён.", "Visual monitoring of game windows has resumed."),
        ("визуальные таймеры мониторинга перезапущены.", "visual monitoring timers were restarted."),
        ("Изображение почти не меняется уже ", "The image has barely changed for "),
        ("Игровое окно не найдено.", "Game window not found."),
        ("Не найдено уже: ", "Missing for: "),
        ("Изменение кадра: ", "Frame change: "),
        ("Совпадение цвета: ", "Color match: "),
        ("Совпадение: ", "Match: "),
        ("условие ", "condition "),
        ("СРАБОТАЛ", "ACTIVE"),
        ("не активен", "inactive"),
        ("Выбрано: ", "Selected: "),
        (" копия", " copy"),
        ("Текущее значение: ", "Current value: "),
        ("Последняя проверка: ", "Last check: "),
        ("Мониторинг: ", "Monitoring: "),
        ("Профиль: ", "Profile: "),
        ("Ник: ", "Character: "),
        ("Окно: ", "Window: "),
        ("Триггер: ", "Trigger: "),
        ("Условие: ", "Condition: "),
        ("Порог: ", "Threshold: "),
        ("Предыдущее состояние: ", "Previous state: "),
        ("ошибка проверки окна: ", "window check error: "),
        ("Критическая ошибка цикла: ", "Critical loop error: "),
        ("Автозапуск Windows: ", "Windows autostart: "),
        ("Ошибка ручной проверки: ", "Manual check error: "),
        ("Ошибка скриншота: ", "Screenshot error: "),
        ("Открыта техподдержка Game Monitor.", "Game Monitor support opened."),
        ("Не удалось открыть техподдержку: ", "Could not open support: "),
        ("Мониторинг запущен.", "Monitoring started."),
        ("Мониторинг остановлен.", "Monitoring stopped."),
        ("Ручная проверка выполнена.", "Manual check completed."),
        ("Настройки сохранены.", "Settings saved."),
        ("Профили обновлены.", "Profiles updated."),
        ("Добавление персонажа отменено.", "Adding character cancelled."),
        ("Персонаж успешно сохранён: ", "Character saved successfully: "),
        ("Персонаж успешно обновлён: ", "Character updated successfully: "),
        ("Сохранение персонажа: ", "Saving character: "),
        ("Персонаж '", "Character '"),
        ("Персонаж «", "Character “"),
        ("» не найден.", "” not found."),
        ("' не найден.", "' not found."),
        (": игровое окно сейчас не найдено.", ": game window is currently not found."),
        ("Telegram работает.", "Telegram is working."),
        ("Telegram: ошибка отправки: ", "Telegram: send error: "),
        ("Telegram: получена команда «", "Telegram: received command “"),
        ("Telegram: ошибка обработки команды «", "Telegram: command processing error “"),
        ("Telegram polling временно недоступен", "Telegram polling is temporarily unavailable"),
        ("Telegram polling восстановлен после ", "Telegram polling recovered after "),
        (" неудачных попыток.", " failed attempts."),
        (" ошибки подряд", " consecutive errors"),
        (" сек.", " sec."),
        (" секунд", " seconds"),
        ("Game Monitor перехватил ошибку интерфейса.", "Game Monitor caught a UI error."),
        ("Ошибка выполнения команды.", "Command execution error."),
        ("КРИТИЧЕСКАЯ ошибка добавления персонажа: ", "CRITICAL character add error: "),
        ("КРИТИЧЕСКАЯ ошибка изменения персонажа: ", "CRITICAL character edit error: "),
        ("Редактор вернул пустое имя профиля.", "The editor returned an empty profile name."),
        ("Удалить персонажа ", "Delete character "),
        ("Удалить профиль «", "Delete profile “"),
        ("В профиле «", "Profile “"),
        ("» есть персонажи (", "” contains characters ("),
        ("Игровые окна восстановлены: ", "Game windows restored: "),
        ("Недоступны игровые окна: ", "Unavailable game windows: "),
        (" восстановлен", " recovered"),
        ("Ошибка выбора окна:", "Window selection error:"),
        ("Не удалось сохранить персонажа:", "Could not save the character:"),
        ("Удалить сохранённые Bot Token и учётные данные proxy?", "Delete the saved Bot Token and proxy credentials?"),
        ("Game Monitor 2.0 запущен.", "Game Monitor 2.0 started."),
        ("Проверка выполнена.", "Check completed."),
        ("Мониторинг:", "Monitoring:"),
        ("Проверка:", "Check:"),
        ("Профиль:", "Profile:"),
        ("Карточка персонажа открывает его настройки.", "Click a character card to open its settings."),
        ("Дополнительные функции находятся в меню", "Additional functions are in the menu"),
        ("Подробности записаны в game_monitor_crash.log.", "Details were written to game_monitor_crash.log."),
        ("Windows разблокирована: ", "Windows unlocked: "),
        (" из ", " of "),
        (" | фото: ", " | photo: "),
        ("Ошибка: ", "Error: "),
        ("Не удалось сохранить скриншот (", "Could not save screenshot ("),
        ("Telegram: очередь уведомлений заполнена (128), пропущено: ", "Telegram: notification queue full (128), dropped: "),
        ("Удалено файлов: ", "Files deleted: "),
        (". Ошибок: ", ". Errors: "),
    };

    /// <summary>
    /// Fragments sorted for the Russian-to-English direction, longest Russian text first, so a
    /// fragment takes its text before a shorter fragment inside it can break it up.
    /// OrderByDescending is stable, so fragments of equal length keep their declared order. These
    /// derived fields must stay after Map and Fragments, because static initializers run top to
    /// bottom and reading a table not yet created would throw during type initialization.
    /// </summary>
    private static readonly (string Russian, string English)[] RuFragments =
        Fragments.OrderByDescending(x => x.Russian.Length).ToArray();
    /// <summary>
    /// The same fragments ordered by English length for the reverse direction. A separate order is
    /// needed because the two texts of a pair differ in length, so the longest-first order by
    /// Russian does not carry over to English.
    /// </summary>
    private static readonly (string Russian, string English)[] EnFragments =
        Fragments.OrderByDescending(x => x.English.Length).ToArray();
    /// <summary>
    /// Map entries with the longest Russian key first, for the whole-phrase pass in English mode.
    /// For example, "Персонажи ещё не добавлены" is replaced before "Персонажи". In the other
    /// order, the shorter key would turn the first word into "Characters", since a space follows
    /// it, and the longer key could then no longer match.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] RuMap =
        Map.OrderByDescending(x => x.Key.Length).ToArray();
    /// <summary>
    /// Map entries with the longest English value first, for the Russian-mode pass that matches
    /// values and writes keys back. A shared value such as "Running" appears once per key. Because
    /// the sort is stable, the key declared first wins, and the later entry then finds nothing left
    /// to replace.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] EnMap =
        Map.OrderByDescending(x => x.Value.Length).ToArray();
    /// <summary>The Russian fragments that hold a Map value, by that value.</summary>
    private static readonly ILookup<string, string> RuFragmentsByEnglish = Map.Values.Where(english => english.Length > 0).Distinct()
        .SelectMany(english => Fragments.Where(x => x.Russian.Contains(english, StringComparison.Ordinal)),
            (english, fragment) => (English: english, fragment.Russian))
        .ToLookup(x => x.English, x => x.Russian);
}
