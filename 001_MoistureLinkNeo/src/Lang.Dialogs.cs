namespace MoistureLinkNeo
{
    public static partial class Lang
    {
        // 阶段加热与方法编辑对话框的文字
        static void AddDialogTexts()
        {
            // StageHeatForm
            Add("StgTitle", "阶段加热参数", "Stage heating parameters", "Параметры ступенчатого нагрева", "단계 가열 파라미터", "Parámetros de calentamiento por etapas", "段階加熱パラメータ");
            Add("StgSubDevice", "10 组阶段参数：打开时从仪器读取，确定后把改动的组写回仪器", "10 stage groups: read from the instrument on opening; changed groups are written back", "10 групп ступеней: читаются из прибора при открытии, изменённые группы записываются обратно", "10개 단계 그룹: 열 때 기기에서 읽고, 변경된 그룹은 기기에 다시 씁니다", "10 grupos de etapas: se leen del instrumento al abrir y los grupos modificados se vuelven a escribir", "10 グループの段階：開くときに機器から読み込み、変更したグループを書き戻します");
            Add("StgSubDemo", "演示模式：修改只保存在本机阶段缓存", "Demo mode: changes are kept in the local stage cache only", "Демо-режим: изменения сохраняются только в локальном кэше ступеней", "데모 모드: 변경 사항은 로컬 단계 캐시에만 저장됩니다", "Modo demo: los cambios solo se guardan en la caché local de etapas", "デモモード：変更はローカルの段階キャッシュにのみ保存されます");
            Add("StgSubCache", "未连接仪器：修改只保存在本机阶段缓存", "No instrument connected: changes are kept in the local stage cache only", "Прибор не подключён: изменения сохраняются только в локальном кэше ступеней", "기기 미연결: 변경 사항은 로컬 단계 캐시에만 저장됩니다", "Sin instrumento conectado: los cambios solo se guardan en la caché local de etapas", "機器未接続：変更はローカルの段階キャッシュにのみ保存されます");
            Add("StgSubMethod", "编辑本方法的阶段参数（不与仪器通讯）", "Editing this method's stages (no instrument traffic)", "Редактирование ступеней этого метода (без обмена с прибором)", "이 방법의 단계 편집 (기기 통신 없음)", "Edición de las etapas de este método (sin comunicación con el instrumento)", "このメソッドの段階を編集（機器との通信なし）");
            Add("StgColTemp", "温度 ℃", "Temp. ℃", "Темп. ℃", "온도 ℃", "Temp. ℃", "温度 ℃");
            Add("StgColEnd", "结束判定", "End rule", "Условие окончания", "종료 조건", "Criterio de fin", "終了条件");
            Add("StgColLoss", "失重时间", "Loss time", "Время потери", "감량 시간", "Tiempo de pérdida", "減量時間");
            Add("StgColValue", "判定值", "Value", "Значение", "판정값", "Valor", "判定値");
            Add("StgWrite", "写入仪器", "Write to instrument", "Записать в прибор", "기기에 쓰기", "Escribir al instrumento", "機器に書き込む");
            Add("StgReading", "正在从仪器读取 10 组阶段参数…", "Reading the 10 stage groups from the instrument…", "Чтение 10 групп ступеней из прибора…", "기기에서 10개 단계 그룹을 읽는 중…", "Leyendo los 10 grupos de etapas del instrumento…", "機器から 10 グループの段階を読み込み中…");
            Add("StgReadOkFmt", "已从仪器读取 {0}/10 组", "Read {0}/10 groups from the instrument", "Прочитано из прибора групп: {0}/10", "기기에서 {0}/10개 그룹을 읽었습니다", "Leídos {0}/10 grupos del instrumento", "機器から {0}/10 グループを読み込みました");
            Add("StgReadFailFmt", "仪器只应答了 {0}/10 组，其余显示缓存值", "The instrument answered only {0}/10 groups; the others show cached values", "Прибор ответил только для {0}/10 групп; остальные показаны из кэша", "기기가 {0}/10개 그룹에만 응답했습니다. 나머지는 캐시 값입니다", "El instrumento solo respondió {0}/10 grupos; los demás muestran valores en caché", "機器の応答は {0}/10 グループのみ。残りはキャッシュ値です");
            Add("StgWriting", "正在写入仪器…", "Writing to the instrument…", "Запись в прибор…", "기기에 쓰는 중…", "Escribiendo en el instrumento…", "機器に書き込み中…");
            Add("StgWriteFailFmt", "第 {0} 组写入失败，请重试", "Writing group(s) {0} failed; please try again", "Не удалось записать группу(ы) {0}; повторите попытку", "{0}번 그룹 쓰기에 실패했습니다. 다시 시도하세요", "Falló la escritura del grupo {0}; inténtelo de nuevo", "グループ {0} の書き込みに失敗しました。再試行してください");
            // MethodEditForm
            Add("MedTitle", "新建测试方法", "New test method", "Новый метод испытания", "새 시험 방법", "Nuevo método de ensayo", "新しい試験メソッド");
            Add("MedNameEmpty", "请输入方法名称。", "Please enter a method name.", "Введите название метода.", "방법 이름을 입력하세요.", "Introduzca un nombre de método.", "メソッド名を入力してください。");
        }
    }
}
