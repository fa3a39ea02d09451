// The browser's offset from UTC in minutes (UTC minus local time), as Date.getTimezoneOffset gives it.
export function GetTimezoneOffset() {
    return new Date().getTimezoneOffset();
}
