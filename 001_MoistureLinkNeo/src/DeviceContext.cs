using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace MoistureLinkNeo;

/// <summary>
/// 장치 1대의 모든 실시간 상태를 담는 문맥.
/// 다포트 모드에서 포트마다 하나씩 생성되어 독립적으로 움직인다.
///
/// 스레드 모델
///   - UI 스레드              : 페인팅과 폴링 타이머
///   - SerialWorker 스레드    : 수신 처리
///   - TxWorker 스레드(포트별): TxQueue에서 꺼내 port.Write() 수행
/// 전송은 폴링 스레드에서 직접 Write하지 않고 TxQueue 경유.
/// </summary>
public sealed class DeviceContext {
    public string Id;
    public string PortName;
    public string Alias = "";
    public SerialPort Port;
    /// <summary>
    /// Volatile so the UI, serial and transmit threads see the latest value without locking.
    /// </summary>
    public volatile bool Connected;     // 세션 유효(포트 열림 + 라인 인식됨)
    public volatile bool LinkLost;      // 인식된 세션이 끊김 → 복구 대기
    public DateTime LastTxFailLog = DateTime.MinValue; // Write TimeoutException 로그 쓰로틀
    public DateTime LastRx = DateTime.MinValue;        // 이 포트에서 마지막으로 수신한 시각
    public int TxFailCount, ReconnFailCount;
    public readonly List<byte> RxBuf = new();        // 프레이밍용 누적 버퍼
    public BlockingCollection<byte[]> TxQueue;
    public Thread TxThread;

    public DeviceStatus LastStatus;  // 최근 수신한 상태
    public DeviceStatus FinalStatus; // 건조 종료 시점 스냅샷
    public bool PrevRunning;
    public int TipRaw = int.MinValue; // 최근 조회한 Tip(UI 표시용, 없으면 MinValue)
    public readonly List<MainForm.LiveSample> Live = new();   // 실시간 연속 그래프
    public readonly List<HistoryRecord> History = new();      // 저장된 건조 이력
    public bool EndHealed;              // 직전 폴링에서 Running 끊김을 보정했는지
    public int HistLatestIdx, HistRetryLeft, HistFramesLogged;
    public volatile bool ReadingHistory;
    public bool PrevSignConflict;
    public readonly Dictionary<int, int> HistRows = new();          // record_index → 이력 표 현재 행
    public readonly Dictionary<int, HistoryRecord> HistRecs = new(); // record_index → 조회분 레코드
    // 단계측정 설정 캐시
    public readonly int[,] StageCache = new int[10, 5];
    /// <summary>
    /// One flag per row of StageCache, which is ten rows of five values.
    /// </summary>
    public readonly bool[] StageRowLoaded = new bool[10];
    public int HistStartIndex = 1;
    public int PollTick;
    public bool StageReadBusy;

    // 건조 설정 합의 상태
    public int DeviceUser = -1;
    public int DeviceLossRate = -1;
    public bool RateIsIndex; // 비율 해석 기준: false=퍼센트, true=인덱스
    // 비율 쓰기 상태
    public int LastWrittenRate = -1;
    public DateTime LastRatePick = DateTime.MinValue; // 마지막 비율 인덱스 버튼 조작 시각
    public DateTime LastUserPick = DateTime.MinValue;  // 마지막 사용자 조작 시각
    public volatile bool RatePending;
    public volatile int RatePendingIdx = -1;         // 쓰기 예약(-1=없음)
    public int LastWriteIdx = -1;                    // 지금 write한 인덱스
    public DateTime RateWriteAt = DateTime.MinValue; // 최근 write 시각
    public DateTime LastApply = DateTime.MinValue;

    // 계측기 보관값 + 기기 사양 + 건조 방법명 캐시
    public int SensorResol = -1;     // 분해능
    public int SensorRange = -1;     // 측정범위(표시용)
    public int ZeroLim = -1;         // 일정값 이하는 0 처리
    public int FilterLvl = -1;       // 신호처리 0=OFF 1=ON
    public int InstRatioSel = -1;
    public int InstWeightSel = -1;
    public string AppliedMethodName = "";// 이 건조에서 적용한 방법 이름
    public DateTime MethodHoldUntil = DateTime.MinValue;

    // UI 측 건조 설정
    public int UiHeat = 1, UiStop = 1, UiRate = 4;
    public decimal UiTarget = 105, UiTimer = 10;
    /// <summary>
    /// Status mark followed by the name, e.g. "● Oven (COM3)" while connected.
    /// </summary>
    public string ListText => StatusText + DisplayName;

    // 연결 표시는 "라인 인식"(Connected && Port.IsOpen) 기준이다.
    public bool IsOpen => Connected && Port != null && Port.IsOpen;
    /// <summary>
    /// An alias of "Oven" on COM3 shows as "Oven (COM3)"; a null or empty alias shows just "COM3".
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Alias) ? PortName : $"{Alias} ({PortName})";

    /// <summary>
    /// LinkLost is checked first, so a lost session shows the warning mark even while Connected is
    /// still set.
    /// </summary>
    public string StatusText => LinkLost ? "⚠ " : (Connected ? "● " : "○ ");

    public int LastCalibStepLogged = -99;
    public int CalibFramesLogged;
}
