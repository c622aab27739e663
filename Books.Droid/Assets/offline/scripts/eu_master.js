// The page's side of the app: the app calls the api* functions, the page calls theDevice.
var theDevice = {
    doStoreData: function () {
        var request = new XMLHttpRequest();
        request.open("POST", "http://127.0.0.1:1234/scripts/devicedata.js");
        request.send(JSON.stringify(window.DeviceData));
    },
    command: function (name, params) {
        window.location.href = "http://api." + name + (params ? "?" + params : "");
    }
};

function showStatus(text) { document.getElementById("status").textContent = text; }

function apiSetWarns(outOfMem, noInternet, toDownload) {
    document.getElementById("warns").textContent = (outOfMem ? "Not enough space. " : "") +
        (noInternet ? "No internet. " : "") + (toDownload ? "Books are downloading." : "");
}

function apiBack() {
    if (window.location.hash) window.history.back(); else theDevice.command("openclose");
}

function apiTransaction(ebookId, buySeed, isPaid, purchaseToken, error, productId) {
    showStatus(isPaid ? "Paid: " + productId : "Not paid: " + productId + " (" + error + ")");
    if (!isPaid) return;
    var settings = DeviceData.local_settings;
    settings.payment = settings.payment || {};
    settings.payment.transactions = settings.payment.transactions || { list: {} };
    settings.payment.transactions.list[ebookId + "-" + buySeed] = { ebook_id: ebookId, buyseed: +buySeed, buyMode: 2, appFlag: 0 };
    theDevice.doStoreData();
}

function ebookDownload_onLoadUpdate(data, bookIds) {
    for (var id in data.ebooks) {
        var book = DeviceData.ebooks[id];
        if (!book) continue;
        ["loadPercentage", "isCoverLoaded", "loadStage"].forEach(function (key) { book[key] = data.ebooks[id][key]; });
    }
    showBooks();
}

function apiLocalPDFData(local) { DeviceData.local = local; showLocal(); }

function apiAddLocal(openPdfType, info) { DeviceData.local = DeviceData.local || {}; DeviceData.local[info.id] = info; showLocal(); showStatus("Added: " + info.fname); }

function apiAddExistPDF(openPdfType, info) { showStatus("Already added: " + info.fname); }

function apiOnErrAddLocalPDF(error) { showStatus("The PDF was not added (code " + error.errorCode + ")"); }
