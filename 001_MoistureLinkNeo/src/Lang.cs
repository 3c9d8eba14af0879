/*
 * Holds the interface text for six languages and selects one through a single static index that
 * every lookup shares. Keyed texts are stored as six-element rows, which the static constructor
 * fills once through Add. T and F look a key up in the active language with an English fallback,
 * and X picks one of six inline strings without using the table. Changing LangIndex, directly or
 * through SetByCode, affects every later lookup. Callers must fetch a text again after a switch to
 * see the new language.
 */
namespace MoistureLinkNeo
{
    // 界面文字表：六种语言，顺序同 X(zh, en, ru, ko, es, ja)；0 = 简体中文（默认）
    public static partial class Lang
    {
        /// <summary>
        /// Each language is listed under its own name, so the list reads the same whatever
        /// LangIndex is. Position i must match Codes[i] and the i-th parameter of X and Add.
        /// </summary>
        public static readonly string[] Names = { "简体中文", "English", "Русский", "한국어", "Español", "日本語" };
        /// <summary>
        /// Lower-case codes that SetByCode searches and LangCode returns. Their order fixes which
        /// index stands for which language.
        /// </summary>
        static readonly string[] Codes = { "zh", "en", "ru", "ko", "es", "ja" };
        /// <summary>
        /// Maps a key to a six-element row in the order zh, en, ru, ko, es, ja. Index 1 is the
        /// English entry that T falls back to. Only Add writes into it, and Add is called only from
        /// the static constructor.
        /// </summary>
        static readonly Dictionary<string, string[]> _t = new Dictionary<string, string[]>();

        /// <summary>
        /// Shared by every lookup, and it starts at 0. The setter has no range check. A value
        /// outside 0..5 makes LangCode and X throw IndexOutOfRangeException, and T throws it for
        /// any key present in the table. SetByCode only ever stores a valid index.
        /// </summary>
        public static int LangIndex { get; set; }
        /// <summary>
        /// Reads Codes at the current index, so it follows both SetByCode and direct assignments to
        /// LangIndex.
        /// </summary>
        public static string LangCode => Codes[LangIndex];

        /// <summary>An unknown code leaves the language as it is.</summary>
        public static void SetByCode(string code)
        {
            // Matching ignores surrounding spaces and case: " EN " becomes "en" and selects index
            // 1. A regional form such as "zh-cn" is not in Codes and matches nothing. A null code
            // becomes an empty string, so IndexOf returns -1.
            int i = Array.IndexOf(Codes, (code ?? "").Trim().ToLowerInvariant());
            // Only a match changes the index, so a failed lookup keeps the previous language
            // instead of resetting to Chinese.
            if (i >= 0) LangIndex = i;
        }

        /// <summary>
        /// Builds a new six-element array on every call and returns the entry at LangIndex; with
        /// LangIndex 3 it returns the ko argument. All six arguments are evaluated before the call,
        /// so every one of them is computed whichever language is active. It serves texts kept
        /// outside the table, such as the font names below.
        /// </summary>
        public static string X(string zh, string en, string ru, string ko, string es, string ja)
            => new[] { zh, en, ru, ko, es, ja }[LangIndex];

        /// <summary>Current language; a key missing there falls back to English, then to the key.</summary>
        public static string T(string key)
        {
            // Fallback chain for a key found in the table: the active language's entry if it is
            // non-empty, otherwise the English entry, otherwise the key itself. With LangIndex 5
            // and an empty ja entry the English text comes back; if that is empty too, the caller
            // sees the key.
            if (key != null && _t.TryGetValue(key, out var row))
                return !string.IsNullOrEmpty(row[LangIndex]) ? row[LangIndex] : (string.IsNullOrEmpty(row[1]) ? key : row[1]);
            // An unknown key is returned unchanged, so a missing row shows up in the interface as
            // its key instead of raising an exception. A null key gives an empty string.
            return key ?? "";
        }

        /// <summary>
        /// Passes the looked-up text to string.Format. That call formats numbers with the current
        /// culture and throws FormatException when the text uses a placeholder index at or beyond
        /// args.Length. Example: with English active, F("DevCountFmt", 3, 1) gives "3 instruments ·
        /// 1 connected". An unknown key is formatted as if it were the text.
        /// </summary>
        public static string F(string key, params object[] args) => string.Format(T(key), args);

        /// <summary>
        /// Writes through the indexer, so adding the same key twice keeps the later row and raises
        /// no error. The six parameters must stay in the Names and Codes order.
        /// </summary>
        static void Add(string key, string zh, string en, string ru, string ko, string es, string ja)
            => _t[key] = new[] { zh, en, ru, ko, es, ja };

        /// <summary>界面字体（Windows 字体名；Mono 下由 fontconfig 回退）。</summary>
        public static string UIFont => X("Microsoft YaHei UI", "Segoe UI", "Segoe UI", "Malgun Gothic", "Segoe UI", "Yu Gothic UI");

        /// <summary>PDF 报告字体：报告的固定栏目是中文，西文语言也用含中文字形的雅黑。</summary>
        public static string PdfFont => X("Microsoft YaHei", "Microsoft YaHei", "Microsoft YaHei", "Malgun Gothic", "Microsoft YaHei", "Yu Gothic");

        /// <summary>加热方式 0 快速 / 1 标准 / 2 温和 / 3 阶段；每次读取都是当前语言的新数组。</summary>
        public static string[] HeatModes => new[] { T("HeatMode0"), T("HeatMode1"), T("HeatMode2"), T("HeatMode3") };

        /// <summary>停止方式 0 定时 / 1 手动 / 2 失重率；每次读取都是当前语言的新数组。</summary>
        public static string[] StopModes => new[] { T("StopMode0"), T("StopMode1"), T("StopMode2") };

        /// <summary>
        /// An explicit static constructor, so the table is built once, on the first use of any
        /// static member of Lang.
        /// </summary>
        static Lang()
        {
            // Static field initializers run before this body, so _t, Names and Codes already exist
            // when AddTexts starts writing rows.
            AddTexts();
        }

        // 文字表：Add(key, 中文, English, Русский, 한국어, Español, 日本語)
        static void AddTexts()
        {
            // —— 主窗口：标题、导航、页眉 ——
            Add("AppTitle", "SELRELIN_MoistureLink · 维科美拓水分测定仪操作终端", "SELRELIN_MoistureLink · Welvito Moisture Analyzer Terminal", "SELRELIN_MoistureLink · Терминал анализатора влажности Welvito", "SELRELIN_MoistureLink · Welvito 수분 측정기 단말", "SELRELIN_MoistureLink · Terminal del analizador de humedad Welvito", "SELRELIN_MoistureLink · Welvito 水分計操作端末");
            // Takes one placeholder, the number of trial days. Read it through F: T alone would
            // show the literal {0}.
            Add("TrialTitleFmt", "试用版 剩余 {0} 天", "Trial: {0} days left", "Пробная версия: {0} дн.", "체험판 {0}일 남음", "Prueba: quedan {0} días", "試用版 残り {0} 日");
            Add("Realtime", "实时测定", "Real-time", "Измерение", "실시간 측정", "Tiempo real", "リアルタイム測定");
            Add("History", "历史记录", "History", "История", "측정 기록", "Historial", "測定履歴");
            Add("Calibration", "校准", "Calibration", "Калибровка", "교정", "Calibración", "校正");
            Add("MethodLib", "方法库", "Methods", "Методы", "방법 라이브러리", "Métodos", "メソッド");
            Add("MethodLibTitle", "测试方法", "Test methods", "Методы испытаний", "시험 방법", "Métodos de ensayo", "試験メソッド");
            Add("Settings", "设置", "Settings", "Настройки", "설정", "Ajustes", "設定");
            Add("Port", "串口", "Port", "Порт", "포트", "Puerto", "ポート");
            Add("Refresh", "刷新", "Refresh", "Обновить", "새로고침", "Actualizar", "再検索");
            Add("Connect", "连接", "Connect", "Подключить", "연결", "Conectar", "接続");
            Add("Fullscreen", "全屏", "Full screen", "Полный экран", "전체 화면", "Pantalla completa", "全画面");
            Add("ExitFull", "退出全屏", "Exit full screen", "Оконный режим", "전체 화면 종료", "Modo ventana", "全画面終了");
            Add("CommClosed", "未连接", "Not connected", "Не подключено", "연결 안 됨", "Sin conexión", "未接続");
            // CommConn, CommOK, CommNoData and CommLost are separate link-state texts. CommNoData
            // repeats the CommConn wording with a suffix, so a wording change to one should be
            // mirrored in the other.
            Add("CommConn", "已连接", "Connected", "Подключено", "연결됨", "Conectado", "接続済み");
            // CommOK has no placeholder and is shown as it stands in every language.
            Add("CommOK", "通讯正常", "Link OK", "Связь в норме", "통신 정상", "Comunicación OK", "通信正常");
            Add("CommNoData", "已连接 · 无数据", "Connected · no data", "Подключено · нет данных", "연결됨 · 데이터 없음", "Conectado · sin datos", "接続済み · データなし");
            Add("CommLost", "通讯中断 · 重连中…", "Link lost · reconnecting…", "Связь потеряна · переподключение…", "통신 끊김 · 재연결 중…", "Conexión perdida · reconectando…", "通信断 · 再接続中…");
            Add("DevCap", "当前仪器", "Device", "Прибор", "장비", "Equipo", "機器");
            Add("DevDrop", "断开", "Disconnect", "Отключить", "연결 해제", "Cortar", "切断");
            Add("DevUser", "仪器用户", "User", "Пользователь", "사용자", "Usuario", "ユーザー");
            Add("CurMethodCustom", "当前方法：自定义参数", "Method: custom", "Метод: вручную", "방법: 사용자 정의", "Método: personalizado", "メソッド：カスタム");
            // {0} takes the method name. CurMethodCustom above is the fixed form, which needs no
            // argument.
            Add("CurMethodFmt", "当前方法：{0}", "Method: {0}", "Метод: {0}", "방법: {0}", "Método: {0}", "メソッド：{0}");

            // —— 实时测定页：卡片、状态、提示 ——
            Add("TestState", "测定状态", "Test status", "Состояние", "측정 상태", "Estado", "測定状態");
            // WC and SC are the short captions for moisture and solids. The longer export and PDF
            // texts spell these quantities out in their own words.
            Add("WC", "水分", "Moisture", "Влажность", "수분", "Humedad", "水分");
            Add("SC", "固含量", "Solids", "Сухое в-во", "고형분", "Sólidos", "固形分");
            Add("CurTemp", "当前温度", "Temperature", "Температура", "현재 온도", "Temperatura", "現在温度");
            Add("CurWeight", "当前重量", "Weight", "Масса", "현재 중량", "Peso", "現在重量");
            Add("StartW", "起始重量", "Start weight", "Нач. масса", "시작 중량", "Peso inicial", "開始重量");
            Add("EndW", "结束重量", "End weight", "Кон. масса", "종료 중량", "Peso final", "終了重量");
            Add("RunTime", "测定时长", "Run time", "Длительность", "측정 시간", "Duración", "測定時間");
            Add("SetTemp", "设定温度", "Set temp.", "Уставка темп.", "설정 온도", "Temp. fijada", "設定温度");
            Add("Trend", "实时曲线", "Live curve", "График", "실시간 곡선", "Curva en vivo", "リアルタイム曲線");
            // WaitData ends with an ellipsis character in every language rather than three dots.
            Add("WaitData", "等待数据…", "Waiting for data…", "Ожидание данных…", "데이터 대기 중…", "Esperando datos…", "データ待ち…");
            // Standby, Testing, Paused and Finished are four independent keys. This table stores
            // only their wording and ties them to no numeric state.
            Add("Standby", "待机", "Standby", "Ожидание", "대기", "En espera", "待機");
            Add("Testing", "测定中", "Testing", "Идёт тест", "측정 중", "Midiendo", "測定中");
            Add("Paused", "已暂停", "Paused", "Пауза", "일시 정지", "En pausa", "一時停止");
            Add("Finished", "测定完成", "Finished", "Завершено", "측정 완료", "Finalizado", "測定完了");
            // Ready, LessWeight, OverTemp and WaitSample are status hints worded as short phrases
            // without trailing punctuation.
            Add("Ready", "样品就绪", "Sample ready", "Образец готов", "시료 준비됨", "Muestra lista", "試料準備完了");
            Add("LessWeight", "样品重量不足", "Sample too light", "Мала масса образца", "시료 중량 부족", "Muestra insuficiente", "試料重量不足");
            Add("OverTemp", "温度过高", "Over temperature", "Перегрев", "과열", "Temperatura excesiva", "温度過高");
            Add("WaitSample", "等待放样", "Waiting for sample", "Ожидание образца", "시료 대기", "Esperando muestra", "試料待ち");
            Add("Heating", "加热中", "Heating", "Нагрев", "가열 중", "Calentando", "加熱中");
            Add("Idle", "未加热", "Not heating", "Без нагрева", "가열 안 함", "Sin calentar", "非加熱");
            Add("LiveTarget", "实时目标", "Live target", "Тек. цель", "실시간 목표", "Objetivo actual", "現在目標");
            Add("SampleNo", "测量编号", "Sample No.", "№ пробы", "측정 번호", "N.º muestra", "測定番号");
            Add("Stage", "阶段", "Stage", "Ступень", "단계", "Etapa", "段階");
            // StageTag carries the same six texts as Stage, so either key can be reworded later
            // without touching the other.
            Add("StageTag", "阶段", "Stage", "Ступень", "단계", "Etapa", "段階");

            // —— 实时测定页：曲线工具条 ——
            Add("ExportCurve", "导出曲线", "Export curve", "Экспорт", "곡선 내보내기", "Exportar curva", "曲線出力");
            // StyleCurve and StyleDot name the two drawing styles offered for the curve.
            Add("StyleCurve", "曲线", "Line", "Линия", "선", "Línea", "線");
            Add("StyleDot", "散点", "Dots", "Точки", "점", "Puntos", "点");
            Add("SaveImage", "保存图片", "Save image", "Снимок", "이미지 저장", "Guardar imagen", "画像保存");
            Add("PdfReport", "PDF 报告", "PDF report", "PDF-отчёт", "PDF 보고서", "Informe PDF", "PDFレポート");
            Add("SaveExcel", "保存 Excel", "Save Excel", "В Excel", "Excel 저장", "Guardar Excel", "Excel保存");
            Add("SaveData", "保存数据", "Save data", "Сохранить", "데이터 저장", "Guardar datos", "データ保存");

            // —— 实时测定页：运行控制与参数 ——
            Add("Controls", "运行控制", "Run control", "Управление", "운전 제어", "Control", "運転操作");
            Add("Start", "开始", "Start", "Пуск", "시작", "Iniciar", "開始");
            Add("Zero", "去皮", "Tare", "Тара", "영점", "Tara", "風袋引き");
            Add("Stop", "停止", "Stop", "Стоп", "정지", "Detener", "停止");
            // ConfirmStop is a full question with its own question mark, including the inverted
            // opening mark in Spanish.
            Add("ConfirmStop", "确定要停止当前测定吗？", "Stop the current test?", "Остановить текущий тест?", "현재 측정을 중지하시겠습니까?", "¿Detener la prueba actual?", "現在の測定を停止しますか？");
            Add("HeatMode", "加热方式", "Heating", "Нагрев", "가열 방식", "Calentamiento", "加熱方式");
            Add("StopMode", "停止方式", "Stop", "Стоп", "정지 방식", "Parada", "停止方式");
            // The HeatModes property reads HeatMode0..3 in suffix order, so the array index equals
            // the digit. A new HeatMode4 row would not appear in that array unless the property
            // also asks for it.
            Add("HeatMode0", "快速加热", "Fast", "Быстрый", "빠른 가열", "Rápido", "急速加熱");
            Add("HeatMode1", "标准加热", "Standard", "Стандартный", "표준 가열", "Estándar", "標準加熱");
            Add("HeatMode2", "温和加热", "Gentle", "Мягкий", "완만 가열", "Suave", "ソフト加熱");
            Add("HeatMode3", "阶段加热", "Stepped", "Ступенчатый", "단계 가열", "Por etapas", "段階加熱");
            // StopModes reads StopMode0..2 the same way, so index 2 is the loss-rate stop in every
            // language.
            Add("StopMode0", "定时停止", "Timed", "Таймер", "시간 정지", "Tiempo", "時間停止");
            Add("StopMode1", "手动停止", "Manual", "Вручную", "수동 정지", "Manual", "手動停止");
            Add("StopMode2", "失重率停止", "Loss rate", "Потеря массы", "감량률 정지", "Pérdida", "減量率停止");
            Add("ManualMode", "手动", "Manual", "Вручную", "수동", "Manual", "手動");
            // The ℃ unit is written into each translation, just as "min" is in TimerMin below.
            Add("TargetTempL", "目标温度 ℃", "Target temp. ℃", "Целевая темп. ℃", "목표 온도 ℃", "Temp. objetivo ℃", "目標温度 ℃");
            Add("TimerMin", "定时 (min)", "Timer (min)", "Таймер (мин)", "타이머 (min)", "Tiempo (min)", "タイマー (min)");
            Add("LossRate", "失重率", "Loss rate", "Потеря массы", "감량률", "Tasa de pérdida", "減量率");
            Add("AutoHint", "修改后自动下发", "Sent on change", "Отправка сразу", "변경 시 자동 전송", "Envío automático", "変更は自動送信");
            Add("MethSaveCurShort", "保存为方法", "Save as method", "Сохранить метод", "방법으로 저장", "Guardar método", "メソッド保存");

            // —— 阶段加热（10 组：启用、温度、结束判定、失重时间档、数值）；结束判定 0 按时间 / 1 按失重率 / 2 按含水率 ——
            Add("StageParamSet", "阶段加热参数设置", "Stage heating settings", "Параметры ступеней", "단계 가열 설정", "Ajustes por etapas", "段階加熱の設定");
            Add("StageParamCap", "阶段加热参数", "Stage parameters", "Параметры ступеней", "단계 파라미터", "Parámetros de etapas", "段階パラメータ");
            // The text joins two clauses with a middle dot in every language, the same separator
            // used in the comm-state texts.
            Add("StageParamEmpty", "尚未读取阶段参数 · 点击设置", "No stage data yet · click to set", "Нет данных ступеней · нажмите", "단계 데이터 없음 · 클릭하여 설정", "Sin datos de etapas · clic para ajustar", "段階データなし · クリックで設定");
            // {0} is the number of enabled stages and {1} a summary text. Some translations drop
            // the word for enabled but keep both placeholders.
            Add("StageParamBriefFmt", "已启用 {0} 段：{1}", "{0} stages: {1}", "Ступеней: {0} · {1}", "{0}단계: {1}", "{0} etapas: {1}", "{0} 段：{1}");
            Add("StageCurNoData", "阶段参数读取中…", "Reading stage data…", "Чтение данных ступени…", "단계 데이터 읽는 중…", "Leyendo datos de etapa…", "段階データ読込中…");
            // Six placeholders, {0} to {5}: F must receive at least six arguments or string.Format
            // throws FormatException. Every language keeps all six.
            Add("StageCurFmt", "阶段 {0}/{1} · {2}℃ · {3} · {4}s · {5}", "Stage {0}/{1} · {2}℃ · {3} · {4}s · {5}", "Ступень {0}/{1} · {2}℃ · {3} · {4}с · {5}", "단계 {0}/{1} · {2}℃ · {3} · {4}초 · {5}", "Etapa {0}/{1} · {2}℃ · {3} · {4}s · {5}", "段階 {0}/{1} · {2}℃ · {3} · {4}秒 · {5}");
            Add("StageColEnable", "启用", "Enabled", "Вкл.", "사용", "Activa", "有効");
            Add("StageEnd", "结束条件", "End rule", "Условие окончания", "종료 조건", "Fin de etapa", "終了条件");
            // No property gathers StageEnd0..2 the way HeatModes gathers its rows, so each is
            // looked up by its own key.
            Add("StageEnd0", "按时间", "By time", "По времени", "시간", "Por tiempo", "時間");
            Add("StageEnd1", "按失重率", "By loss rate", "По потере массы", "감량률", "Por tasa de pérdida", "減量率");
            Add("StageEnd2", "按含水率", "By moisture", "По влажности", "수분율", "Por humedad", "含水率");
            Add("HistStageNoData", "阶段参数未读取", "Stage data not read", "Ступени не прочитаны", "단계 데이터 미수신", "Etapas sin leer", "段階データ未取得");

            // —— 方法库页 ——
            Add("MethNew", "新建", "New", "Новый", "새로 만들기", "Nuevo", "新規");
            Add("MethRename", "重命名", "Rename", "Переименовать", "이름 변경", "Renombrar", "名前変更");
            Add("MethSelPage", "本页全选", "Select page", "Отметить стр.", "페이지 선택", "Marcar página", "ページ選択");
            Add("MethSelAll", "全部全选", "Select all", "Отметить все", "전체 선택", "Marcar todo", "全て選択");
            Add("MethApply", "应用", "Apply", "Применить", "적용", "Aplicar", "適用");
            Add("MethCopy", "复制", "Copy", "Копировать", "복사", "Copiar", "複製");
            Add("MethDelChecked", "删除勾选", "Delete checked", "Удалить отм.", "선택 삭제", "Borrar marcados", "チェック削除");
            // MethNeedSelect and DevNoSel share a sentence pattern for lists that need a selection
            // first.
            Add("MethNeedSelect", "请先在列表中选择一个方法", "Select a method in the list first", "Сначала выберите метод в списке", "먼저 목록에서 방법을 선택하세요", "Seleccione primero un método de la lista", "先に一覧からメソッドを選択してください");
            Add("MethName", "方法名称", "Method name", "Название метода", "방법 이름", "Nombre del método", "メソッド名");
            Add("MethNewDefault", "新方法", "New method", "Новый метод", "새 방법", "Nuevo método", "新規メソッド");
            Add("MethCopySuffix", "副本", "copy", "копия", "사본", "copia", "コピー");
            Add("MethDelConfirm", "确定删除选中的方法吗？此操作不可恢复。", "Delete the selected methods? This cannot be undone.", "Удалить выбранные методы? Отменить будет нельзя.", "선택한 방법을 삭제하시겠습니까? 되돌릴 수 없습니다.", "¿Eliminar los métodos seleccionados? No se puede deshacer.", "選択したメソッドを削除しますか？元に戻せません。");
            // 统计行：TotalPrefix + 总数 + " " + MethodsUnit [+ Matched + 匹配数] + CheckedCnt + 勾选数 + CntUnit
            Add("TotalPrefix", "共 ", "Total ", "Всего ", "총 ", "Total ", "全 ");
            // Worked example with 12 methods, 3 matched and 2 checked. English gives "Total 12
            // methods · matched 3 · 2 checked" and Chinese gives "共 12 个方法，匹配 3，已勾选 2 个". The
            // leading and trailing spaces inside these pieces are part of the result.
            Add("MethodsUnit", "个方法", "methods", "методов", "개 방법", "métodos", "件");
            Add("Matched", "，匹配 ", " · matched ", " · найдено ", " · 일치 ", " · coinciden ", " · 一致 ");
            // In English and Spanish CheckedCnt is only a separator and the word for checked lives
            // in CntUnit; the other languages put that word in CheckedCnt. Moving either piece
            // means checking both rows in all six languages.
            Add("CheckedCnt", "，已勾选 ", " · ", " · отмечено ", " · 선택 ", " · ", " · 選択 ");
            Add("CntUnit", " 个", " checked", " шт.", "개", " marcados", " 件");
            // 方法表格的多阶段概要/明细
            Add("MethStageNoData", "阶段参数未保存", "No stage data saved", "Ступени не сохранены", "단계 데이터 없음", "Sin datos de etapas", "段階データなし");
            // {0} is the number of heating stages.
            Add("MethStageCount", "{0} 段加热", "{0} stages", "Ступеней: {0}", "{0}단계", "{0} etapas", "{0} 段加熱");
            // Five placeholders, {0} to {4}. The layout matches StageCurFmt minus the stage total,
            // so every index from the temperature on is one lower than there.
            Add("MethStageLine", "第 {0} 段：{1}℃ · {2} · {3}s · {4}", "Stage {0}: {1}℃ · {2} · {3}s · {4}", "Ступень {0}: {1}℃ · {2} · {3}с · {4}", "{0}단계: {1}℃ · {2} · {3}초 · {4}", "Etapa {0}: {1}℃ · {2} · {3}s · {4}", "第{0}段：{1}℃ · {2} · {3}秒 · {4}");
            // 操作日志标题
            Add("MethSaved", "保存方法", "Method saved", "Метод сохранён", "방법 저장", "Método guardado", "メソッド保存");
            Add("MethApplied", "应用方法", "Method applied", "Метод применён", "방법 적용", "Método aplicado", "メソッド適用");
            Add("MethRenamed", "重命名方法", "Method renamed", "Метод переименован", "방법 이름 변경", "Método renombrado", "メソッド名変更");
            Add("MethCopied", "复制方法", "Method copied", "Метод скопирован", "방법 복사", "Método copiado", "メソッド複製");
            Add("MethDeletedN", "删除方法", "Methods deleted", "Методы удалены", "방법 삭제", "Métodos eliminados", "メソッド削除");

            // —— 历史记录页 ——
            Add("RecordIndex", "起始序号", "Start No.", "С номера", "시작 번호", "Desde n.º", "開始番号");
            Add("GetPage", "读取", "Read", "Прочитать", "읽기", "Leer", "読込");
            Add("HistLatest", "最新记录", "Latest", "Последняя", "최신 기록", "Último", "最新記録");
            Add("PrevPage", "上一页", "Prev", "Назад", "이전", "Anterior", "前へ");
            Add("NextPage", "下一页", "Next", "Далее", "다음", "Siguiente", "次へ");
            Add("Export", "导出 Excel", "Export Excel", "Экспорт Excel", "Excel 내보내기", "Exportar Excel", "Excel出力");
            Add("No", "序号", "No.", "№", "번호", "N.º", "番号");
            Add("TestTime", "测定时间", "Date/time", "Дата и время", "측정 일시", "Fecha y hora", "測定日時");
            Add("RecordsLoaded", "条记录", "records", "записей", "건", "registros", "件");
            Add("NotConnected", "未连接仪器", "No instrument connected", "Прибор не подключён", "장비가 연결되지 않았습니다", "No hay ningún equipo conectado", "機器が接続されていません");
            Add("RecordEmpty", "没有可导出的记录", "No records to export", "Нет записей для экспорта", "내보낼 기록이 없습니다", "No hay registros para exportar", "出力する記録がありません");
            // {0} is the record number. The 4 s interval is written into each translation and is
            // not filled in from a value.
            Add("HistWaitFmt", "序号 {0} 的记录尚未生成，每 4 s 重读", "Record {0} not ready yet; re-reading every 4 s", "Запись {0} ещё не готова; повтор каждые 4 с", "{0}번 기록이 아직 없습니다. 4초마다 다시 읽습니다", "El registro {0} aún no existe; se relee cada 4 s", "記録 {0} はまだありません。4 秒ごとに再読込します");

            // —— 导出：曲线 Excel/CSV、PDF ——
            Add("HTime", "时间", "Time", "Время", "시각", "Hora", "時刻");
            Add("HRunSec", "运行时间 (s)", "Run time (s)", "Время (с)", "경과 시간 (s)", "Tiempo (s)", "経過時間 (s)");
            // WeightNorm and NormNote both describe the 0–100 normalisation, and neither takes an
            // argument.
            Add("WeightNorm", "重量 (归一化 %)", "Weight (normalised %)", "Масса (норм., %)", "중량 (정규화 %)", "Peso (normalizado %)", "重量 (正規化 %)");
            Add("CurvePicSheet", "曲线图", "Curve", "График", "곡선", "Curva", "曲線");
            Add("EditableCurveSheet", "可编辑曲线", "Editable chart", "Редакт. график", "편집 가능 차트", "Gráfico editable", "編集可能グラフ");
            Add("LiveCurve", "实时测定曲线", "Live test curve", "График измерения", "실시간 측정 곡선", "Curva de medición", "リアルタイム測定曲線");
            // The sheet name Data stays untranslated in every language, so it matches a sheet
            // title that is not localised.
            Add("CurvePicNote", "下图为测定曲线截图；原始数据见 Data 工作表，可编辑图表见另一工作表。", "Picture of the test curve; raw data is in the Data sheet, the editable chart in its own sheet.", "Снимок графика; исходные данные — на листе Data, редактируемый график — на отдельном листе.", "측정 곡선 그림입니다. 원본 데이터는 Data 시트, 편집 가능한 차트는 별도 시트에 있습니다.", "Imagen de la curva; los datos están en la hoja Data y el gráfico editable en otra hoja.", "測定曲線の画像です。元データは Data シート、編集可能なグラフは別シートにあります。");
            Add("EditableCurveNote", "Excel 原生折线图，可直接修改样式与范围。", "Native Excel line chart; style and range can be edited.", "Встроенный график Excel; стиль и диапазон можно менять.", "Excel 기본 꺾은선 차트로, 스타일과 범위를 수정할 수 있습니다.", "Gráfico de líneas nativo de Excel; puede editar estilo y rango.", "Excel ネイティブの折れ線グラフです。書式と範囲を編集できます。");
            Add("NormNote", "重量已归一化到 0–100，与水分、固含量、温度同轴显示。", "Weight is normalised to 0–100 to share the axis with moisture, solids and temperature.", "Масса нормирована к 0–100, чтобы делить ось с влажностью, сухим в-вом и температурой.", "중량은 0–100으로 정규화하여 수분·고형분·온도와 같은 축에 표시합니다.", "El peso se normaliza a 0–100 para compartir eje con humedad, sólidos y temperatura.", "重量は 0–100 に正規化し、水分・固形分・温度と同じ軸に表示しています。");
            Add("CurvePdfNote", "曲线：水分 %、固含量 %、重量 g、温度 ℃ 随时间的变化。", "Curve: moisture %, solids %, weight g and temperature ℃ over time.", "График: влажность %, сухое в-во %, масса г и температура ℃ во времени.", "곡선: 시간에 따른 수분 %, 고형분 %, 중량 g, 온도 ℃.", "Curva: humedad %, sólidos %, peso g y temperatura ℃ en el tiempo.", "曲線：水分 %、固形分 %、重量 g、温度 ℃ の時間変化。");
            Add("NoCurve", "暂无曲线数据", "No curve data yet", "Нет данных графика", "곡선 데이터 없음", "Sin datos de curva", "曲線データなし");
            Add("ExportDone", "导出完成", "Export finished", "Экспорт завершён", "내보내기 완료", "Exportación completada", "出力完了");
            // ExportFail ends in a colon, plain with a space or full-width, so a path can be
            // appended directly. CsvFailFmt carries the same message as a format, with the error
            // in {0} and the saved path in {1} on a new line.
            Add("ExportFail", "Excel 导出失败，已改存为 CSV：", "Excel export failed; saved as CSV: ", "Ошибка экспорта Excel; сохранено как CSV: ", "Excel 내보내기 실패, CSV로 저장함: ", "Falló la exportación a Excel; guardado como CSV: ", "Excel 出力に失敗したため CSV で保存しました：");
            Add("CsvFailFmt", "Excel 导出失败：{0}\n已改存为 CSV：{1}", "Excel export failed: {0}\nSaved as CSV: {1}", "Ошибка экспорта Excel: {0}\nСохранено как CSV: {1}", "Excel 내보내기 실패: {0}\nCSV로 저장함: {1}", "Falló la exportación a Excel: {0}\nGuardado como CSV: {1}", "Excel 出力に失敗しました：{0}\nCSV で保存しました：{1}");
            Add("NoReportData", "暂无测定数据，无法生成报告", "No test data for a report yet", "Нет данных для отчёта", "보고서를 만들 측정 데이터가 없습니다", "No hay datos de medición para el informe", "レポート用の測定データがありません");
            Add("OpenPdf", "是否立即打开？", "Open it now?", "Открыть сейчас?", "지금 여시겠습니까?", "¿Abrirlo ahora?", "今すぐ開きますか？");
            // ReportFail is also built for appending an error text.
            Add("ReportFail", "报告生成失败：", "Report failed: ", "Ошибка отчёта: ", "보고서 생성 실패: ", "Error al crear el informe: ", "レポート作成に失敗しました：");

            // —— 通讯日志（参数写入、失重率） ——
            Add("WriteFailFmt", "地址 {0} 写入未确认", "Write to address {0} not confirmed", "Запись по адресу {0} не подтверждена", "주소 {0} 쓰기 확인 안 됨", "Escritura en dirección {0} sin confirmar", "アドレス {0} の書き込み未確認");
            Add("TimerOKFmt", "定时 {0} s 回读一致", "Timer {0} s read back OK", "Таймер {0} с подтверждён", "타이머 {0}초 확인됨", "Temporizador {0} s verificado", "タイマー {0} 秒 確認済み");
            // RateSlotFmt and RateIdxFmt take the same two arguments, slot then seconds.
            // RateIdxFmt only places {1} first in its sentence, so calls to F keep the same
            // argument order for both.
            Add("RateSlotFmt", "失重率档位 {0}（{1} s）已写入", "Loss-rate slot {0} ({1} s) written", "Ступень потери массы {0} ({1} с) записана", "감량률 단계 {0} ({1}초) 기록됨", "Nivel de pérdida {0} ({1} s) escrito", "減量率段階 {0}（{1} 秒）書込済み");
            Add("RateIdxFmt", "失重率 {1} s（档位 {0}）已写入", "Loss rate {1} s (slot {0}) written", "Потеря массы {1} с (ступень {0}) записана", "감량률 {1}초 (단계 {0}) 기록됨", "Pérdida {1} s (nivel {0}) escrita", "減量率 {1} 秒（段階 {0}）書込済み");
            // {0} is the value read back after the write.
            Add("RateFailFmt", "失重率写入未确认，回读 {0}", "Loss rate not confirmed; read back {0}", "Потеря массы не подтверждена; прочитано {0}", "감량률 확인 안 됨, 읽은 값 {0}", "Tasa de pérdida sin confirmar; leído {0}", "減量率未確認、読戻し値 {0}");

            // —— 校准页 ——
            Add("CalibTitle", "校准", "Calibration", "Калибровка", "교정", "Calibración", "校正");
            Add("CalibFlowTitle", "校准流程", "Calibration steps", "Шаги калибровки", "교정 절차", "Pasos de calibración", "校正手順");
            Add("CalibStepActive", "进行中", "in progress", "выполняется", "진행 중", "en curso", "実行中");
            // {0} is a percentage, and the percent sign is already part of the text.
            Add("CalibFlowPctFmt", "进度 {0}%", "Progress {0}%", "Ход {0}%", "진행률 {0}%", "Progreso {0}%", "進捗 {0}%");
            // {0} is the step number and {1} the step name, for example the text of CalibStepZero,
            // CalibStepA or CalibStepB.
            Add("CalibStepFmt", "步骤 {0}：{1}", "Step {0}: {1}", "Шаг {0}: {1}", "{0}단계: {1}", "Paso {0}: {1}", "ステップ {0}：{1}");
            Add("CalibStepWait", "未开始", "Not started", "Не начата", "시작 전", "Sin iniciar", "未開始");
            Add("CalibStepZero", "空盘零点", "Empty pan zero", "Ноль пустой чашки", "빈 접시 영점", "Cero con plato vacío", "空皿ゼロ点");
            Add("CalibStepA", "砝码 a", "Weight a", "Гиря a", "분동 a", "Pesa a", "分銅 a");
            Add("CalibStepB", "砝码 b", "Weight b", "Гиря b", "분동 b", "Pesa b", "分銅 b");
            Add("CalibDone", "完成", "Done", "Готово", "완료", "Hecho", "完了");
            // The calibration hints quote button captions word for word, such as CalibStart,
            // CalibConfirm and CalibClose in each language. Those captions and these hints have to
            // change together.
            Add("CalibHintStart", "填好两个砝码的实际值，清空秤盘后点击“开始校准”。", "Enter the actual values of both weights, empty the pan and click Start calibration.", "Введите фактические массы гирь, освободите чашку и нажмите «Начать калибровку».", "두 분동의 실제값을 입력하고 접시를 비운 뒤 '교정 시작'을 누르세요.", "Introduzca el valor real de ambas pesas, vacíe el plato y pulse Iniciar calibración.", "両分銅の実際値を入力し、皿を空にして「校正開始」を押してください。");
            Add("CalibHintZero", "保持秤盘为空，读数稳定后点击“确认本步”。", "Keep the pan empty; click Confirm step once the reading is stable.", "Чашка пуста; когда показания стабильны, нажмите «Подтвердить шаг».", "접시를 비운 채 값이 안정되면 '단계 확인'을 누르세요.", "Mantenga el plato vacío y pulse Confirmar paso cuando la lectura sea estable.", "皿を空のまま、表示が安定したら「ステップ確認」を押してください。");
            Add("CalibHintA", "放上砝码 a，读数稳定后点击“确认本步”。", "Place weight a; click Confirm step once the reading is stable.", "Поставьте гирю a; при стабильных показаниях нажмите «Подтвердить шаг».", "분동 a를 올리고 값이 안정되면 '단계 확인'을 누르세요.", "Coloque la pesa a y pulse Confirmar paso cuando la lectura sea estable.", "分銅 a を載せ、表示が安定したら「ステップ確認」を押してください。");
            Add("CalibHintB", "换上砝码 b，读数稳定后点击“确认本步”。", "Replace it with weight b; click Confirm step once the reading is stable.", "Замените на гирю b; при стабильных показаниях нажмите «Подтвердить шаг».", "분동 b로 바꾸고 값이 안정되면 '단계 확인'을 누르세요.", "Cámbiela por la pesa b y pulse Confirmar paso cuando la lectura sea estable.", "分銅 b に載せ替え、表示が安定したら「ステップ確認」を押してください。");
            Add("CalibHintDone", "校准完成，取下砝码后点击“完成并退出”。", "Calibration complete. Remove the weight and click Finish.", "Калибровка завершена. Снимите гирю и нажмите «Завершить».", "교정 완료. 분동을 내리고 '완료'를 누르세요.", "Calibración completa. Retire la pesa y pulse Finalizar.", "校正完了。分銅を降ろして「完了して終了」を押してください。");
            Add("CalibDelay", "仪器稳定延时", "Instrument settling delay", "Задержка стабилизации", "장비 안정화 지연", "Retardo de estabilización", "機器の安定待ち");
            // CalibStableIdle, CalibStableWaiting and CalibStableReady are three alternative
            // status lines with no placeholders.
            Add("CalibStableIdle", "重量稳定检测：仅在确认步骤中进行", "Weight stability check runs during confirm steps only", "Проверка стабильности — только на шагах подтверждения", "중량 안정 검사는 확인 단계에서만 진행됩니다", "La estabilidad se comprueba solo en los pasos de confirmación", "重量安定チェックは確認ステップ中のみ行います");
            Add("CalibStableWaiting", "等待重量稳定…", "Waiting for a stable weight…", "Ожидание стабильной массы…", "중량 안정 대기 중…", "Esperando peso estable…", "重量の安定待ち…");
            Add("CalibStableReady", "重量已稳定，可以确认", "Weight stable, ready to confirm", "Масса стабильна, можно подтвердить", "중량 안정, 확인 가능", "Peso estable, puede confirmar", "重量安定、確認できます");
            Add("CalibStableNoData", "仪器上报的延时进度；虚线表示暂无数据", "Settling progress reported by the instrument; a dashed line means no data", "Ход стабилизации от прибора; пунктир — нет данных", "장비가 보고한 안정화 진행률. 점선은 데이터 없음", "Progreso de estabilización del equipo; línea discontinua = sin datos", "機器が報告する安定待ち進捗。破線はデータなし");
            Add("CalibActWeightA", "砝码 a 实际值 (g)", "Weight a actual (g)", "Гиря a, факт (г)", "분동 a 실제값 (g)", "Pesa a real (g)", "分銅 a 実際値 (g)");
            Add("CalibActWeightB", "砝码 b 实际值 (g)", "Weight b actual (g)", "Гиря b, факт (г)", "분동 b 실제값 (g)", "Pesa b real (g)", "分銅 b 実際値 (g)");
            Add("CalibStart", "开始校准", "Start calibration", "Начать калибровку", "교정 시작", "Iniciar calibración", "校正開始");
            Add("CalibConfirm", "确认本步", "Confirm step", "Подтвердить шаг", "단계 확인", "Confirmar paso", "ステップ確認");
            Add("CalibClose", "完成并退出", "Finish", "Завершить", "완료", "Finalizar", "完了して終了");
            Add("CalibCancel", "退出校准", "Exit", "Выйти", "교정 종료", "Salir", "校正中止");
            Add("CalibNoReply", "未收到仪器的校准数据，请检查连接", "No calibration data from the instrument; check the connection", "Нет данных калибровки от прибора; проверьте связь", "장비의 교정 데이터가 없습니다. 연결을 확인하세요", "El equipo no envía datos de calibración; revise la conexión", "機器から校正データが届きません。接続を確認してください");
            // The limits quoted here (6 readings, 0.001 g, 100 %) are plain text in every language
            // and are not filled in from any value.
            Add("CalibNote", "确认前会检查重量稳定（最近 6 次读数波动 ≤ 0.001 g）；仪器延时达到 100% 时直接放行。", "Before a confirm the weight must be stable (last 6 readings within 0.001 g); at 100 % settling it is allowed at once.", "Перед подтверждением масса должна быть стабильна (6 показаний в пределах 0,001 г); при 100 % задержки — сразу.", "확인 전 중량 안정을 검사합니다(최근 6회 변동 ≤ 0.001 g). 지연이 100%가 되면 바로 허용됩니다.", "Antes de confirmar, el peso debe ser estable (6 lecturas dentro de 0,001 g); al 100 % de retardo se permite ya.", "確認前に重量安定を確認します（直近 6 回の変動 ≤ 0.001 g）。遅延が 100% になれば即時許可します。");
            Add("CalibNeedConnect", "请先连接仪器", "Please connect the instrument first", "Сначала подключите прибор", "먼저 장비를 연결하세요", "Conecte primero el equipo", "先に機器を接続してください");
            Add("CalibWorking", "正在写入，请稍候…", "Writing, please wait…", "Запись, подождите…", "쓰는 중, 잠시 기다리세요…", "Escribiendo, espere…", "書込中、お待ちください…");
            Add("CalibLive", "已收到仪器实时校准数据", "Receiving live calibration data", "Поступают данные калибровки", "실시간 교정 데이터 수신 중", "Recibiendo datos de calibración", "校正データ受信中");
            // Three placeholders: {0}={1} is what was written, and {2} is the step read back
            // afterwards. CalibWriteNoAckFmt reuses {0} and {1} without the third.
            Add("CalibWriteOkFmt", "已写入 {0}={1}，回读步骤 {2}", "Wrote {0}={1}, step read back {2}", "Записано {0}={1}, шаг по чтению {2}", "{0}={1} 기록, 읽은 단계 {2}", "Escrito {0}={1}, paso leído {2}", "{0}={1} 書込、読戻しステップ {2}");
            Add("CalibWriteNoAckFmt", "写入 {0}={1} 无应答", "No reply writing {0}={1}", "Нет ответа на запись {0}={1}", "{0}={1} 쓰기 응답 없음", "Sin respuesta al escribir {0}={1}", "{0}={1} の書込に応答なし");
            Add("CalibStepStuckFmt", "步骤未推进（回读 {0}）", "Step did not advance (read back {0})", "Шаг не сменился (прочитано {0})", "단계가 진행되지 않음 (읽은 값 {0})", "El paso no avanzó (leído {0})", "ステップが進みません（読戻し {0}）");
            // {0} and {1} are the two weights in grams, and {2} is a result text.
            Add("CalibWeightSetFmt", "砝码 a={0} g，b={1} g：{2}", "Weights a={0} g, b={1} g: {2}", "Гири a={0} г, b={1} г: {2}", "분동 a={0} g, b={1} g: {2}", "Pesas a={0} g, b={1} g: {2}", "分銅 a={0} g、b={1} g：{2}");
            Add("CalibExitOk", "已退出校准", "Calibration closed", "Калибровка завершена", "교정을 종료했습니다", "Calibración cerrada", "校正を終了しました");
            // Chinese and Japanese use full-width brackets with no space; the other languages
            // start with a space, so the tag can be appended straight after another text.
            Add("DemoTag", "（演示）", " (demo)", " (демо)", " (데모)", " (demo)", "（デモ）");

            // —— 设置页 ——
            Add("CurrentUser", "操作员", "Operator", "Оператор", "작업자", "Operador", "オペレーター");
            Add("LicCardTitle", "软件授权", "Licence", "Лицензия", "라이선스", "Licencia", "ライセンス");
            Add("LicMachineShort", "机器码", "Machine", "Код ПК", "머신 코드", "Equipo", "マシンID");
            Add("LicBtnOpen", "授权管理 / 激活", "Manage / activate licence", "Лицензия / активация", "라이선스 관리 / 활성화", "Licencia / activación", "ライセンス管理 / 認証");
            // LicTrialShortFmt, LicStatTrialFmt and TrialTitleFmt each take the number of
            // remaining days as {0}.
            Add("LicTrialShortFmt", "试用版 · 剩余 {0} 天", "Trial · {0} days left", "Пробная · осталось {0} дн.", "체험판 · {0}일 남음", "Prueba · quedan {0} días", "試用版 · 残り {0} 日");
            Add("LicExpiredShort", "试用已到期", "Trial expired", "Пробный период истёк", "체험 기간 만료", "Prueba caducada", "試用期限切れ");
            // Every translation keeps the English word, so the setting can be found whatever
            // language is active.
            Add("Language", "语言 / Language", "Language", "Язык / Language", "언어 / Language", "Idioma / Language", "言語 / Language");
            Add("Display", "显示", "Display", "Экран", "화면", "Pantalla", "表示");
            Add("StartFull", "启动时全屏", "Start in full screen", "Запускать на весь экран", "시작 시 전체 화면", "Iniciar en pantalla completa", "起動時に全画面表示");
            Add("DemoMode", "演示模式", "Demo mode", "Демо-режим", "데모 모드", "Modo demo", "デモモード");
            Add("DemoHint", "启用演示模式（模拟数据）", "Enable demo mode (simulated data)", "Включить демо (имитация данных)", "데모 모드 사용 (모의 데이터)", "Activar modo demo (datos simulados)", "デモモードを有効化（模擬データ）");
            Add("DemoDesc", "无需连接仪器即可体验实时测定、曲线与校准界面", "Try the live test, curve and calibration screens without an instrument", "Экраны измерения, графика и калибровки без прибора", "장비 없이 측정·곡선·교정 화면을 체험합니다", "Pruebe las pantallas de medición, curva y calibración sin equipo", "機器なしで測定・曲線・校正画面を体験できます");
            Add("About", "关于", "About", "О программе", "정보", "Acerca de", "バージョン情報");
            Add("Product", "产品", "Product", "Продукт", "제품", "Producto", "製品");
            Add("Protocol", "通讯协议", "Protocol", "Протокол", "통신 프로토콜", "Protocolo", "通信プロトコル");
            Add("Vendor", "厂商", "Vendor", "Производитель", "제조사", "Fabricante", "メーカー");
            // {0} is the capacity and {1} the resolution, both in grams.
            Add("SensorInfoFmt", "传感器：量程 {0} g · 分辨率 {1} g", "Sensor: range {0} g · resolution {1} g", "Датчик: диапазон {0} г · дискретность {1} г", "센서: 용량 {0} g · 분해능 {1} g", "Sensor: rango {0} g · resolución {1} g", "センサー：秤量 {0} g · 最小表示 {1} g");
            Add("OpenLogFolder", "打开日志文件夹", "Open log folder", "Папка журналов", "로그 폴더 열기", "Carpeta de registros", "ログフォルダーを開く");
            Add("UploadLog", "上传日志", "Upload logs", "Отправить логи", "로그 업로드", "Enviar registros", "ログ送信");
            Add("Uploading", "上传中…", "Uploading…", "Отправка…", "업로드 중…", "Enviando…", "送信中…");
            // The seven-day span in UploadConfirm and UploadNoLog is text only.
            Add("UploadConfirm", "将打包最近 7 天的日志并发送给技术支持，是否继续？", "The logs of the last 7 days will be zipped and mailed to technical support. Continue?", "Журналы за последние 7 дней будут упакованы и отправлены в техподдержку. Продолжить?", "최근 7일간의 로그를 압축해 기술 지원팀에 보냅니다. 계속하시겠습니까?", "Los registros de los últimos 7 días se comprimirán y enviarán al soporte técnico. ¿Continuar?", "過去 7 日間のログを圧縮してテクニカルサポートに送信します。続行しますか？");
            Add("UploadNoLog", "最近 7 天没有日志", "No logs from the last 7 days", "Нет журналов за последние 7 дней", "최근 7일간 로그가 없습니다", "No hay registros de los últimos 7 días", "過去 7 日間のログがありません");
            Add("UploadOK", "日志已发送，感谢反馈！", "Logs sent. Thank you!", "Журналы отправлены. Спасибо!", "로그를 보냈습니다. 감사합니다!", "Registros enviados. ¡Gracias!", "ログを送信しました。ありがとうございます。");
            Add("UploadFailFmt", "日志上传失败：{0}", "Log upload failed: {0}", "Не удалось отправить журналы: {0}", "로그 업로드 실패: {0}", "Error al enviar los registros: {0}", "ログ送信に失敗しました：{0}");
            Add("UpdTitle", "在线更新", "Online update", "Обновление", "온라인 업데이트", "Actualización", "オンライン更新");
            Add("CheckUpdate", "检查更新", "Check for updates", "Поиск обновлений", "업데이트 확인", "Buscar versión", "更新を確認");
            // Ends in "v" so a version number can be appended directly. UpToDateFmt and
            // UpdAvailFmt already include the v before {0}.
            Add("CurrentVer", "当前版本 v", "Current version v", "Текущая версия v", "현재 버전 v", "Versión actual v", "現在のバージョン v");
            Add("UpdChecking", "正在检查更新…", "Checking for updates…", "Проверка обновлений…", "업데이트 확인 중…", "Buscando actualizaciones…", "更新を確認中…");
            Add("UpToDateFmt", "已是最新版本（服务器 v{0}）", "Up to date (server v{0})", "Установлена последняя версия (на сервере v{0})", "최신 버전입니다 (서버 v{0})", "Versión al día (servidor v{0})", "最新版です（サーバー v{0}）");
            Add("UpdAvailFmt", "发现新版本 v{0}", "New version v{0} available", "Доступна версия v{0}", "새 버전 v{0} 있음", "Nueva versión v{0} disponible", "新バージョン v{0} があります");
            Add("UpdFailed", "更新失败：", "Update failed: ", "Ошибка обновления: ", "업데이트 실패: ", "Error de actualización: ", "更新に失敗しました：");
            // 多台仪器
            Add("DevCardTitle", "仪器管理（多台）", "Instruments", "Приборы", "장비 관리", "Equipos", "機器管理");
            Add("DevAlias", "别名", "Alias", "Псевдоним", "별칭", "Alias", "別名");
            Add("DevSwitch", "切换到此", "Switch to", "Выбрать", "전환", "Cambiar", "切替");
            Add("DevRename", "保存别名", "Save alias", "Переименовать", "별칭 저장", "Renombrar", "別名保存");
            Add("DevRemove", "移除", "Remove", "Удалить", "제거", "Quitar", "削除");
            Add("DevConnectAdd", "连接/添加", "Connect / add", "Подключить", "연결/추가", "Conectar", "接続/追加");
            Add("DevNoSel", "请先在列表中选择一台仪器", "Select an instrument in the list first", "Сначала выберите прибор в списке", "먼저 목록에서 장비를 선택하세요", "Seleccione primero un equipo de la lista", "先に一覧から機器を選択してください");
            // {0} is the total number of instruments and {1} the number connected.
            Add("DevCountFmt", "共 {0} 台 · 已连接 {1} 台", "{0} instruments · {1} connected", "Приборов: {0} · подключено: {1}", "장비 {0}대 · 연결 {1}대", "{0} equipos · {1} conectados", "機器 {0} 台 · 接続中 {1} 台");
            Add("DevDemoBlocked", "演示模式下不能连接仪器，请先在设置中关闭演示模式", "Instruments cannot be connected in demo mode; turn demo mode off in Settings first", "В демо-режиме прибор не подключить; сначала выключите его в настройках", "데모 모드에서는 장비를 연결할 수 없습니다. 설정에서 데모 모드를 끄세요", "En modo demo no se puede conectar un equipo; desactívelo primero en Ajustes", "デモモードでは機器を接続できません。先に設定でデモモードをオフにしてください");

            // —— 授权：试用提示、锁定 ——
            Add("TrialNoticeBody", "欢迎使用！本软件当前为试用版，剩余 {0} 天。\n\n机器码：{1}\n\n正式授权请在“设置 → 软件授权”中申请激活码。", "Welcome! This software is running as a trial with {0} days left.\n\nMachine code: {1}\n\nTo license it, request an activation code under Settings → Licence.", "Добро пожаловать! Программа работает в пробном режиме, осталось {0} дн.\n\nКод компьютера: {1}\n\nДля лицензии запросите код активации: Настройки → Лицензия.", "환영합니다! 현재 체험판이며 {0}일 남았습니다.\n\n머신 코드: {1}\n\n정식 라이선스는 설정 → 라이선스에서 활성화 코드를 요청하세요.", "¡Bienvenido! El software funciona en modo de prueba; quedan {0} días.\n\nCódigo del equipo: {1}\n\nPara obtener la licencia, solicite un código en Ajustes → Licencia.", "ようこそ！現在は試用版で、残り {0} 日です。\n\nマシンコード：{1}\n\n正式ライセンスは「設定 → ライセンス」で認証コードを申請してください。");
            Add("LicLockedTip", "软件未授权或试用已到期，程序将退出。", "The software is not licensed or the trial has expired. The program will close.", "Программа не лицензирована или пробный период истёк. Она будет закрыта.", "소프트웨어가 인증되지 않았거나 체험 기간이 끝났습니다. 프로그램을 종료합니다.", "El software no tiene licencia o la prueba ha caducado. El programa se cerrará.", "ライセンスがないか試用期限が切れています。プログラムを終了します。");

            // —— 授权窗口 ActivationForm ——
            Add("LicTitle", "软件授权", "Software licence", "Лицензия программы", "소프트웨어 라이선스", "Licencia del software", "ソフトウェアライセンス");
            Add("LicHead", "软件授权激活", "Licence activation", "Активация лицензии", "라이선스 활성화", "Activación de licencia", "ライセンス認証");
            Add("LicMachineCode", "本机机器码", "Machine code of this PC", "Код этого компьютера", "이 PC의 머신 코드", "Código de este equipo", "このPCのマシンコード");
            Add("LicCopy", "复制", "Copy", "Копировать", "복사", "Copiar", "コピー");
            Add("LicCopied", "机器码已复制到剪贴板", "Machine code copied to the clipboard", "Код скопирован в буфер обмена", "머신 코드를 클립보드에 복사했습니다", "Código copiado al portapapeles", "マシンコードをクリップボードにコピーしました");
            // Quotes the ReqBtn and LicActivate captions of the same language, so rewording either
            // button means editing this hint too.
            Add("LicHint", "将机器码发给供应商获取激活码，或点击下方“邮件申请激活码”。收到后粘贴到下框并点击“激活”。", "Send the machine code to your supplier for an activation code, or use “Request code by e-mail” below. Paste the code into the box and click Activate.", "Отправьте код поставщику или нажмите «Запросить код по почте». Полученный код вставьте в поле ниже и нажмите «Активировать».", "머신 코드를 공급업체에 보내 활성화 코드를 받거나 아래 '이메일로 코드 요청'을 누르세요. 받은 코드를 아래 칸에 붙여 넣고 '활성화'를 누르세요.", "Envíe el código a su proveedor o use «Solicitar código por correo». Pegue el código recibido abajo y pulse Activar.", "マシンコードを販売元に送るか、下の「メールで認証コードを申請」を使ってください。届いたコードを下欄に貼り付けて「認証する」を押します。");
            Add("LicCode", "激活码", "Activation code", "Код активации", "활성화 코드", "Código de activación", "認証コード");
            Add("LicActivate", "激活", "Activate", "Активировать", "활성화", "Activar", "認証する");
            Add("LicContinue", "继续试用", "Continue trial", "Продолжить", "계속 체험", "Seguir probando", "試用を続ける");
            Add("LicClose", "关闭", "Close", "Закрыть", "닫기", "Cerrar", "閉じる");
            Add("LicExit", "退出", "Exit", "Выход", "종료", "Salir", "終了");
            Add("LicStatLicensed", "已授权", "Licensed", "Лицензировано", "정품 인증됨", "Con licencia", "認証済み");
            // {0} is the number of days left in the trial.
            Add("LicStatTrialFmt", "试用中 · 剩余 {0} 天", "Trial · {0} days left", "Пробный период · {0} дн.", "체험 중 · {0}일 남음", "Prueba · quedan {0} días", "試用中 · 残り {0} 日");
            Add("LicStatBroken", "授权信息异常", "Licence data invalid", "Данные лицензии повреждены", "라이선스 정보 오류", "Datos de licencia no válidos", "ライセンス情報に異常");
            Add("LicStatExpired", "试用已到期", "Trial expired", "Пробный период истёк", "체험 기간 만료", "Prueba caducada", "試用期限切れ");
            // LicCustFmt and LicExpFmt each take one already-formatted text as {0}. LicPerpetual
            // is the fixed alternative to an expiry date.
            Add("LicCustFmt", "授权客户：{0}", "Customer: {0}", "Клиент: {0}", "고객: {0}", "Cliente: {0}", "顧客：{0}");
            Add("LicExpFmt", "到期：{0}", "Expires: {0}", "Действует до: {0}", "만료: {0}", "Vence: {0}", "有効期限：{0}");
            Add("LicPerpetual", "永久授权", "Perpetual licence", "Бессрочная лицензия", "영구 라이선스", "Licencia perpetua", "永久ライセンス");
            Add("LicTrialLeftFmt", "试用期还剩 {0} 天，到期后需激活才能继续使用。", "{0} days of the trial remain; after that the software must be activated.", "До конца пробного периода {0} дн.; затем нужна активация.", "체험 기간이 {0}일 남았습니다. 만료 후에는 활성화해야 합니다.", "Quedan {0} días de prueba; después deberá activar el software.", "試用期間は残り {0} 日です。期限後は認証が必要です。");
            Add("LicExpiredHint", "请输入激活码激活后继续使用。", "Enter an activation code to keep using the software.", "Введите код активации, чтобы продолжить работу.", "계속 사용하려면 활성화 코드를 입력하세요.", "Introduzca un código de activación para seguir usando el software.", "引き続き使用するには認証コードを入力してください。");
            Add("LicNeedCode", "请先粘贴激活码", "Please paste an activation code first", "Сначала вставьте код активации", "먼저 활성화 코드를 붙여 넣으세요", "Pegue primero un código de activación", "先に認証コードを貼り付けてください");
            Add("LicActOk", "激活成功，感谢使用！", "Activated successfully. Thank you!", "Активация выполнена. Спасибо!", "활성화되었습니다. 감사합니다!", "Activación correcta. ¡Gracias!", "認証に成功しました。ありがとうございます。");
            // License.Activate / Verify 的失败码（"LicErr_" + 码；空码为通用失败）
            Add("LicErr_", "激活失败，请重试或联系供应商", "Activation failed. Try again or contact your supplier.", "Активация не удалась. Повторите или обратитесь к поставщику.", "활성화에 실패했습니다. 다시 시도하거나 공급업체에 문의하세요.", "La activación falló. Reintente o contacte con su proveedor.", "認証に失敗しました。再試行するか販売元にお問い合わせください。");
            Add("LicErr_bad_format", "激活码格式不正确，请完整复制后重试", "The activation code is malformed; copy all of it and try again.", "Неверный формат кода; скопируйте его целиком и повторите.", "활성화 코드 형식이 올바르지 않습니다. 전체를 복사해 다시 시도하세요.", "Formato de código incorrecto; cópielo completo y reintente.", "認証コードの形式が正しくありません。全体をコピーして再試行してください。");
            Add("LicErr_bad_sign", "激活码签名校验失败（无效或被修改）", "Signature check failed: the code is invalid or altered.", "Подпись не прошла проверку: код недействителен или изменён.", "서명 검증 실패: 잘못되었거나 변경된 코드입니다.", "Firma no válida: el código es incorrecto o fue modificado.", "署名の検証に失敗しました（無効または改変されたコード）。");
            Add("LicErr_bad_app", "该激活码不属于本软件", "This code is not for this software.", "Этот код не для данной программы.", "이 소프트웨어용 코드가 아닙니다.", "Este código no corresponde a este software.", "このソフトウェア用のコードではありません。");
            Add("LicErr_mismatch_machine", "激活码与本机机器码不匹配", "The code does not match this PC's machine code.", "Код не соответствует коду этого компьютера.", "이 PC의 머신 코드와 일치하지 않습니다.", "El código no coincide con el de este equipo.", "このPCのマシンコードと一致しません。");
            Add("LicErr_expired", "激活码已过期", "The activation code has expired.", "Срок действия кода истёк.", "활성화 코드가 만료되었습니다.", "El código de activación ha caducado.", "認証コードの有効期限が切れています。");
            Add("LicErr_save_error", "授权文件保存失败，请检查写入权限", "Could not save the licence file; check write permission.", "Не удалось сохранить файл лицензии; проверьте права записи.", "라이선스 파일을 저장하지 못했습니다. 쓰기 권한을 확인하세요.", "No se pudo guardar la licencia; compruebe los permisos de escritura.", "ライセンスファイルを保存できません。書き込み権限を確認してください。");

            // —— 邮件申请激活码 LicenseRequestForm ——
            Add("ReqBtn", "邮件申请激活码", "Request code by e-mail", "Запросить код по почте", "이메일로 코드 요청", "Solicitar código por correo", "メールで認証コードを申請");
            // {0} is the reply address entered in the request form.
            Add("ReqSentFmt", "申请已发送，激活码将回复到 {0}", "Request sent; the code will be replied to {0}", "Запрос отправлен; код придёт на {0}", "요청을 보냈습니다. 코드는 {0}(으)로 회신됩니다", "Solicitud enviada; el código llegará a {0}", "申請を送信しました。コードは {0} 宛てに返信されます");
            Add("ReqTitle", "申请激活码", "Request activation code", "Запрос кода активации", "활성화 코드 요청", "Solicitar código de activación", "認証コードの申請");
            Add("ReqHead", "邮件申请激活码", "Request a code by e-mail", "Запрос кода по почте", "이메일로 코드 요청", "Solicitud por correo", "メールで認証コードを申請");
            Add("ReqHeadSub", "填写联系信息后发送，供应商按机器码签发激活码并回复到您的邮箱", "Fill in your details and send; the supplier replies with a code for this machine", "Заполните данные и отправьте; поставщик пришлёт код для этого ПК", "정보를 입력해 보내면 공급업체가 이 PC용 코드를 회신합니다", "Rellene sus datos y envíe; el proveedor responderá con el código", "連絡先を入力して送信すると、このPC用のコードが返信されます");
            // The asterisk marks the four fields that ReqNeedName through ReqNeedMail ask for.
            // ReqModel and ReqNote have no asterisk and no matching check text.
            Add("ReqName", "联系人 *", "Contact name *", "Контактное лицо *", "담당자 *", "Contacto *", "担当者名 *");
            Add("ReqCompany", "公司名称 *", "Company *", "Компания *", "회사명 *", "Empresa *", "会社名 *");
            Add("ReqPhone", "手机/电话 *", "Phone *", "Телефон *", "전화번호 *", "Teléfono *", "電話番号 *");
            Add("ReqMail", "回信邮箱 *", "Reply e-mail *", "E-mail для ответа *", "회신 이메일 *", "Correo de respuesta *", "返信先メール *");
            Add("ReqModel", "仪器型号/编号", "Instrument model / serial no.", "Модель / № прибора", "장비 모델/번호", "Modelo / n.º de serie", "機器型式/番号");
            Add("ReqNote", "备注", "Note", "Примечание", "비고", "Nota", "備考");
            Add("ReqSend", "发送申请", "Send request", "Отправить", "요청 보내기", "Enviar", "申請を送信");
            Add("ReqCopyBody", "复制申请内容", "Copy request text", "Копировать текст", "요청 내용 복사", "Copiar solicitud", "申請内容をコピー");
            Add("ReqMailTag", "激活码申请", "Activation request", "Запрос активации", "활성화 요청", "Solicitud de activación", "認証コード申請");
            Add("ReqSending", "正在发送…", "Sending…", "Отправка…", "보내는 중…", "Enviando…", "送信中…");
            // {0} is the error text. The second line names the ReqCopyBody button by its wording.
            Add("ReqFailFmt", "发送失败：{0}\n可点击“复制申请内容”后用自己的邮箱发送。", "Sending failed: {0}\nYou can copy the request text and send it from your own mailbox.", "Ошибка отправки: {0}\nСкопируйте текст запроса и отправьте его со своей почты.", "전송 실패: {0}\n요청 내용을 복사해 본인 메일로 보낼 수 있습니다.", "Error de envío: {0}\nPuede copiar la solicitud y enviarla desde su correo.", "送信に失敗しました：{0}\n申請内容をコピーしてご自身のメールから送信できます。");
            Add("ReqCopied", "申请内容已复制，可粘贴到邮件中发送", "Request text copied; paste it into an e-mail", "Текст скопирован; вставьте его в письмо", "요청 내용을 복사했습니다. 메일에 붙여 넣으세요", "Solicitud copiada; péguela en un correo", "申請内容をコピーしました。メールに貼り付けて送信してください");
            Add("ReqNeedName", "请填写联系人", "Please enter a contact name", "Укажите контактное лицо", "담당자를 입력하세요", "Indique un contacto", "担当者名を入力してください");
            Add("ReqNeedCompany", "请填写公司名称", "Please enter the company", "Укажите компанию", "회사명을 입력하세요", "Indique la empresa", "会社名を入力してください");
            // The six-digit minimum is stated in the text only.
            Add("ReqNeedPhone", "请填写有效的电话号码（至少 6 位数字）", "Please enter a valid phone number (at least 6 digits)", "Укажите телефон (не менее 6 цифр)", "올바른 전화번호를 입력하세요 (숫자 6자리 이상)", "Indique un teléfono válido (mínimo 6 dígitos)", "有効な電話番号を入力してください（6 桁以上）");
            Add("ReqNeedMail", "请填写有效的邮箱地址", "Please enter a valid e-mail address", "Укажите корректный e-mail", "올바른 이메일 주소를 입력하세요", "Indique un correo válido", "有効なメールアドレスを入力してください");

            // —— 通用按钮 ——
            Add("DialogOK", "确定", "OK", "ОК", "확인", "Aceptar", "OK");
            Add("DialogCancel", "取消", "Cancel", "Отмена", "취소", "Cancelar", "キャンセル");

            // —— 在线更新窗口 UpdateForm ——
            Add("UpdFormTitle", "发现新版本", "A new version is available", "Доступна новая версия", "새 버전이 있습니다", "Hay una nueva versión", "新しいバージョンがあります");
            // {0} is the current version, {1} the new version and {2} the size in megabytes. Each
            // v is already in the text.
            Add("UpdVerLineFmt", "当前 v{0} → 新版 v{1} · {2} MB", "Current v{0} → new v{1} · {2} MB", "Текущая v{0} → новая v{1} · {2} МБ", "현재 v{0} → 새 버전 v{1} · {2} MB", "Actual v{0} → nueva v{1} · {2} MB", "現在 v{0} → 新 v{1} · {2} MB");
            // Each language lists four stage names separated by "/". Keep that count equal across
            // all six if the text is ever split.
            Add("UpdStages", "准备/下载/校验/安装", "Prepare/Download/Verify/Install", "Подготовка/Загрузка/Проверка/Установка", "준비/다운로드/검증/설치", "Preparar/Descargar/Verificar/Instalar", "準備/ダウンロード/検証/インストール");
            Add("UpdPhaseDownload", "下载更新包", "Download the update", "Загрузка обновления", "업데이트 다운로드", "Descarga de la actualización", "更新のダウンロード");
            Add("UpdPhaseVerify", "正在校验文件…", "Verifying files…", "Проверка файлов…", "파일 검증 중…", "Verificando archivos…", "ファイルを検証中…");
            Add("UpdPhaseExtract", "正在解压…", "Extracting…", "Распаковка…", "압축 해제 중…", "Descomprimiendo…", "展開中…");
            // Each translation names the UpdBtnApply caption of the same language, so both rows
            // must change together.
            Add("UpdPhaseDone", "更新已就绪，点击“安装并重启”", "Update ready; click Install", "Обновление готово; нажмите «Установить»", "업데이트 준비 완료. '설치 후 재시작'을 누르세요", "Actualización lista; pulse Instalar", "準備完了。「適用して再起動」を押してください");
            Add("UpdPhaseApply", "正在安装，程序即将重启…", "Installing; the program will restart…", "Установка, программа перезапустится…", "설치 중, 프로그램이 다시 시작됩니다…", "Instalando; el programa se reiniciará…", "インストール中。まもなく再起動します…");
            // UpdSafeHint describes the update steps in text only; no value here is filled in.
            Add("UpdSafeHint", "安装前逐个校验文件；原文件先备份，失败自动回滚。测定进行中不会安装。", "Files are checked before installing; old files are backed up and restored on failure. Nothing is installed during a test.", "Файлы проверяются перед установкой; старые копируются и восстанавливаются при сбое. Во время теста установка не идёт.", "설치 전 파일을 검증하고, 기존 파일은 백업 후 실패 시 복원합니다. 측정 중에는 설치하지 않습니다.", "Los archivos se verifican antes de instalar; los antiguos se respaldan y se restauran si falla. No se instala durante una medición.", "インストール前にファイルを検証し、旧ファイルはバックアップして失敗時に戻します。測定中はインストールしません。");
            Add("UpdBtnLater", "稍后", "Later", "Позже", "나중에", "Más tarde", "後で");
            Add("UpdBtnNow", "立即更新", "Update now", "Обновить", "지금 업데이트", "Actualizar", "今すぐ更新");
            Add("UpdBtnApply", "安装并重启", "Install", "Установить", "설치 후 재시작", "Instalar", "適用して再起動");
            Add("UpdBusyBlock", "正在测定中，请先结束测定再更新。", "A test is running. Finish it before updating.", "Идёт измерение. Завершите его перед обновлением.", "측정 중입니다. 측정을 마친 후 업데이트하세요.", "Hay una medición en curso. Termínela antes de actualizar.", "測定中です。測定終了後に更新してください。");
            // ShaFail names SHA-256 literally in every language.
            Add("ShaFail", "文件校验失败（SHA-256 不一致）", "File check failed (SHA-256 mismatch)", "Ошибка проверки файла (SHA-256 не совпадает)", "파일 검증 실패 (SHA-256 불일치)", "Fallo de verificación (SHA-256 no coincide)", "ファイル検証に失敗しました（SHA-256 不一致）");

            // 阶段加热与方法编辑对话框
            // StageHeatForm
            Add("StgTitle", "阶段加热参数", "Stage heating parameters", "Параметры ступенчатого нагрева", "단계 가열 파라미터", "Parámetros de calentamiento por etapas", "段階加熱パラメータ");
            // The group count 10 is written into this text and into StgReading, StgReadOkFmt and
            // StgReadFailFmt.
            Add("StgSubDevice", "10 组阶段参数：打开时从仪器读取，确定后把改动的组写回仪器", "10 stage groups: read from the instrument on opening; changed groups are written back", "10 групп ступеней: читаются из прибора при открытии, изменённые группы записываются обратно", "10개 단계 그룹: 열 때 기기에서 읽고, 변경된 그룹은 기기에 다시 씁니다", "10 grupos de etapas: se leen del instrumento al abrir y los grupos modificados se vuelven a escribir", "10 グループの段階：開くときに機器から読み込み、変更したグループを書き戻します");
            // StgSubDevice, StgSubDemo, StgSubCache and StgSubMethod are alternative subtitles.
            // This table only stores their wording.
            Add("StgSubDemo", "演示模式：修改只保存在本机阶段缓存", "Demo mode: changes are kept in the local stage cache only", "Демо-режим: изменения сохраняются только в локальном кэше ступеней", "데모 모드: 변경 사항은 로컬 단계 캐시에만 저장됩니다", "Modo demo: los cambios solo se guardan en la caché local de etapas", "デモモード：変更はローカルの段階キャッシュにのみ保存されます");
            Add("StgSubCache", "未连接仪器：修改只保存在本机阶段缓存", "No instrument connected: changes are kept in the local stage cache only", "Прибор не подключён: изменения сохраняются только в локальном кэше ступеней", "기기 미연결: 변경 사항은 로컬 단계 캐시에만 저장됩니다", "Sin instrumento conectado: los cambios solo se guardan en la caché local de etapas", "機器未接続：変更はローカルの段階キャッシュにのみ保存されます");
            Add("StgSubMethod", "编辑本方法的阶段参数（不与仪器通讯）", "Editing this method's stages (no instrument traffic)", "Редактирование ступеней этого метода (без обмена с прибором)", "이 방법의 단계 편집 (기기 통신 없음)", "Edición de las etapas de este método (sin comunicación con el instrumento)", "このメソッドの段階を編集（機器との通信なし）");
            Add("StgColTemp", "温度 ℃", "Temp. ℃", "Темп. ℃", "온도 ℃", "Temp. ℃", "温度 ℃");
            Add("StgColEnd", "结束判定", "End rule", "Условие окончания", "종료 조건", "Criterio de fin", "終了条件");
            Add("StgColLoss", "失重时间", "Loss time", "Время потери", "감량 시간", "Tiempo de pérdida", "減量時間");
            Add("StgColValue", "判定值", "Value", "Значение", "판정값", "Valor", "判定値");
            Add("StgWrite", "写入仪器", "Write to instrument", "Записать в прибор", "기기에 쓰기", "Escribir al instrumento", "機器に書き込む");
            Add("StgReading", "正在从仪器读取 10 组阶段参数…", "Reading the 10 stage groups from the instrument…", "Чтение 10 групп ступеней из прибора…", "기기에서 10개 단계 그룹을 읽는 중…", "Leyendo los 10 grupos de etapas del instrumento…", "機器から 10 グループの段階を読み込み中…");
            // {0} is how many of the ten groups answered. StgReadFailFmt takes the same count.
            Add("StgReadOkFmt", "已从仪器读取 {0}/10 组", "Read {0}/10 groups from the instrument", "Прочитано из прибора групп: {0}/10", "기기에서 {0}/10개 그룹을 읽었습니다", "Leídos {0}/10 grupos del instrumento", "機器から {0}/10 グループを読み込みました");
            Add("StgReadFailFmt", "仪器只应答了 {0}/10 组，其余显示缓存值", "The instrument answered only {0}/10 groups; the others show cached values", "Прибор ответил только для {0}/10 групп; остальные показаны из кэша", "기기가 {0}/10개 그룹에만 응답했습니다. 나머지는 캐시 값입니다", "El instrumento solo respondió {0}/10 grupos; los demás muestran valores en caché", "機器の応答は {0}/10 グループのみ。残りはキャッシュ値です");
            Add("StgWriting", "正在写入仪器…", "Writing to the instrument…", "Запись в прибор…", "기기에 쓰는 중…", "Escribiendo en el instrumento…", "機器に書き込み中…");
            // The English and Russian wording allows one or several group numbers in {0}.
            Add("StgWriteFailFmt", "第 {0} 组写入失败，请重试", "Writing group(s) {0} failed; please try again", "Не удалось записать группу(ы) {0}; повторите попытку", "{0}번 그룹 쓰기에 실패했습니다. 다시 시도하세요", "Falló la escritura del grupo {0}; inténtelo de nuevo", "グループ {0} の書き込みに失敗しました。再試行してください");
            // MethodEditForm
            Add("MedTitle", "新建测试方法", "New test method", "Новый метод испытания", "새 시험 방법", "Nuevo método de ensayo", "新しい試験メソッド");
            // MedNameEmpty is the last row added, so the table is complete once AddTexts returns
            // from the static constructor.
            Add("MedNameEmpty", "请输入方法名称。", "Please enter a method name.", "Введите название метода.", "방법 이름을 입력하세요.", "Introduzca un nombre de método.", "メソッド名を入力してください。");
        }
    }
}
