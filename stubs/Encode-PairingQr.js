// Placeholder for the Windows overlay's QR encoder script. Nothing on this machine runs it:
// the pairing page gets its QR codes from the embedded qrcode-generator library (/TOKEN/qr.js).
